using System.IO;
using System.Linq;
using BepInEx;
using MT2StartPicker;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MT2StartPicker.Tests
{
    // The stand-in host as the game and the mod loader run it: a fresh world per test, and the
    // plug-in created once per run (its patches apply once per process).
    public abstract class Host
    {
        internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "mt2sp-tests-" + System.Environment.ProcessId);
        internal static Plugin plugin;
        internal readonly AllGameManagers game;
        internal SaveManager SM => game.GetSaveManager();

        protected Host()
        {
            game = GameWorld.Load();
            I2.Loc.LocalizationManager.CurrentLanguage = "English";
            if (plugin == null)
            {
                Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(Path.Combine(ConfigDir, "MT2StartPicker.picks.txt"), "main:tide\tMainClanUnitPull\treef_guard\n");
                Paths.ConfigPath = ConfigDir;
                plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            }
            Picks.Load(Path.Combine(ConfigDir, "MT2StartPicker.picks.txt"));
            Infuse.Option.Value = false;
            Frames(1);
        }

        internal static void Frames(int n) { for (int i = 0; i < n; i++) StandIn.RunFrame(); }

        internal ClassData Clan(string id) => SM.GetAllGameData().GetAllClassDatas().First(c => c.GetID() == id);

        internal void Choose(string main, int champion, string sub)
        {
            ((RunSetupScreen)game.GetScreenManager().GetScreen(ScreenName.RunSetup))
                .Choose(main == null ? null : Clan(main), champion, sub == null ? null : Clan(sub));
            Frames(4);
        }
    }
}

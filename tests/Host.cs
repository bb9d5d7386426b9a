using System.IO;
using System.Linq;
using BepInEx;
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
        internal static readonly string PicksFile = Path.Combine(ConfigDir, "MT2StartPicker.picks.txt");
        internal static readonly string RunsFile = Path.Combine(ConfigDir, "MT2StartPicker.infused_runs.txt");
        internal static Plugin plugin;
        /// <summary>What the plug-in read from the picks file made before it loaded.</summary>
        internal static string[] readAtLoad;
        internal AllGameManagers game;
        internal SaveManager SM => game.GetSaveManager();

        protected Host()
        {
            game = GameWorld.Load();
            I2.Loc.LocalizationManager.CurrentLanguage = "English";
            StandIn.Mouse = new Vector2(-1, -1);
            if (plugin == null)
            {
                Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(PicksFile, "main:tide\tMainClanUnitPull\treef_guard\n");
                Paths.ConfigPath = ConfigDir;
                plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
                readAtLoad = Picks.For("main:tide", "MainClanUnitPull").ToArray();
            }
            else
            {
                File.Delete(PicksFile);
                Picks.Load(PicksFile);
            }
            Infuse.Option.Value = false;
            // Off the setup screen for a frame closes the panel, and a new choice rebuilds the slots.
            game.GetSaveManager().StartRun();
            Frames(1);
            game.GetSaveManager().EndRun();
            Choose("wurmkin", 1, null);
        }

        internal static void Frames(int n) { for (int i = 0; i < n; i++) StandIn.RunFrame(); }

        internal ClassData Clan(string id) => SM.GetAllGameData().GetAllClassDatas().First(c => c.GetID() == id);

        internal void Choose(string main, int champion, string sub)
        {
            ((RunSetupScreen)game.GetScreenManager().GetScreen(ScreenName.RunSetup))
                .Choose(main == null ? null : Clan(main), champion, sub == null ? null : Clan(sub));
            Frames(4);
        }

        internal static StandIn.Drawing Drawn(string text) => StandIn.Drawn.LastOrDefault(d => d.Text == text);

        internal static void Click(Vector2 at) { StandIn.Click(at); Frames(2); }

        internal static void ClickOn(string text) => Click(Drawn(text).Rect.center);

        internal static void Open() { StandIn.PressKey(KeyCode.F4); Frames(3); }

        /// <summary>The card UIs on the plug-in's canvas, by the card each shows.</summary>
        internal static CardUI[] CardUIs() => Resources.FindObjectsOfTypeAll<CardUI>()
            .Where(u => u.gameObject.scene.IsValid() && u.gameObject.activeInHierarchy).ToArray();

        internal static void ClickCard(string id)
        {
            var pos = ((RectTransform)CardUIs().First(u => u.ShownState.GetCardData().GetID() == id).transform).anchoredPosition;
            Click(new Vector2(pos.x, -pos.y));
        }
    }
}

/*
 * Checks what loading the plug-in left behind: its bound options, the pick it read from the picks
 * file written before it loaded, and the patches it registered.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace MT2StartPicker.Tests
{
    public class LoadTests : Host
    {
        [Fact]
        public void Load_binds_options_reads_picks_and_patches()
        {
            // Bind hands back the entry the plug-in already bound, so these lines read the
            // plug-in's values, not the defaults passed here.
            Assert.Equal("F4", plugin.Config.Bind("General", "ToggleKey", default(BepInEx.Configuration.KeyboardShortcut), "").Value.ToString());
            Assert.Equal(0f, plugin.Config.Bind("General", "UIScale", 1f, "").Value);
            Assert.Same(Infuse.Option, plugin.Config.Bind("Rewards", "InfuseCardRewards", true, ""));
            Assert.Equal(new[] { "reef_guard" }, readAtLoad);
            Assert.Contains("telvano.mt2.startpicker", Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct());
            Assert.Equal(6, Harmony.GetAllPatchedMethods().Count());
        }
    }
}

/*
 * Drives the run setup panel through frames, key presses and clicks on drawn labels, then checks
 * what was drawn, which slots the plug-in built and what the picks store holds. Each test first
 * chooses a clan pair and champion, because the slots are rebuilt from that choice. Labels are
 * found by their exact drawn text, so any change in wording breaks these lookups. Picks are read
 * back by key, whose prefix names the scope: main clan, champion with its index, or the clan pair.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MT2StartPicker.Tests
{
    // Jobs 2 to 5 and 10: the panel on the run setup screen, driven by frames and clicks.
    public class PanelTests : Host
    {
        /// <summary>
        /// Searches inactive objects too, so a hidden backdrop is still found; Single fails if no
        /// image, or more than one, has that name.
        /// </summary>
        static bool BackdropShown() => Resources.FindObjectsOfTypeAll<UnityEngine.UI.Image>().Single(i => i.name == "Backdrop").gameObject.activeSelf;

        [Fact]
        public void Panel_opens_by_button_and_key_and_closes_off_the_setup_screen()
        {
            Choose("ashen", 0, "tide");
            Assert.False(BackdropShown());
            ClickOn("Start picker");
            Assert.NotNull(Drawn("✕ Close"));
            Assert.True(BackdropShown());
            ClickOn("✕ Close");
            Assert.Null(Drawn("✕ Close"));
            Open();
            Assert.NotNull(Drawn("✕ Close"));
            // A second press of the toggle key closes what the first press opened.
            Open();
            Assert.Null(Drawn("✕ Close"));

            Open();
            // Starting a run leaves the setup screen, so after one frame nothing at all is drawn
            // and the backdrop is hidden; ending the run brings the button back.
            SM.StartRun();
            Frames(1);
            Assert.Empty(StandIn.Drawn);
            Assert.False(BackdropShown());
            SM.EndRun();
            Frames(1);
            Assert.NotNull(Drawn("Start picker"));
        }

        [Fact]
        public void Slots_follow_the_setup_screen()
        {
            Choose("ashen", 0, "tide");
            Open();
            Assert.NotNull(Drawn("Ashen Order · Cinder Knight  +  Tidecallers"));
            // Slot order is artifact draft, main unit pull, allied pull, clanless pull, then
            // champion upgrades, and the indices below rely on it.
            Assert.Equal(new[] { "BlessingDraftReward", "MainClanUnitPull", "AlliedClanCardPull", "ClanlessCardPull", "upgrade" },
                plugin.Slots.Select(s => s.key));
            Assert.Contains("tidecallers_crown", plugin.Slots[0].options.Select(o => o.id));
            Assert.Equal(new[] { "ash_colossus", "ember_squire", "pyre_warden", "soot_hound" }, plugin.Slots[1].options.Select(o => o.id));
            Assert.Equal(new[] { "gull_scout", "reef_guard", "splash" }, plugin.Slots[2].options.Select(o => o.id));
            Assert.Equal(new[] { "cinder_knight_blaze1", "cinder_knight_ward1", "cinder_knight_fury1" }, plugin.Slots[4].options.Select(o => o.id));

            // The allied clan left random: no allied pull, and its relics are not offered.
            Choose("tide", 1, null);
            Assert.NotNull(Drawn("Tidecallers · Deep Oracle  +  Random"));
            // With the allied pull gone, every later slot moves down one, so the upgrade slot is
            // index 3 and leads with champion 1's first step.
            Assert.Equal(new[] { "BlessingDraftReward", "MainClanUnitPull", "ClanlessCardPull", "upgrade" }, plugin.Slots.Select(s => s.key));
            Assert.DoesNotContain(plugin.Slots[0].options, o => o.id.StartsWith("ashen"));
            Assert.Equal("deep_oracle_pearl1", plugin.Slots[3].options[0].id);
            Assert.Contains(StandIn.Drawn, d => d.Text.EndsWith("A clan is random: only picks that don't need it are shown."));

            // Both sides random: only the clanless pull and artifacts, and no champion.
            Choose(null, 0, null);
            Assert.Equal(new[] { "BlessingDraftReward", "ClanlessCardPull" }, plugin.Slots.Select(s => s.key));
            Assert.All(plugin.Slots[0].options, o => Assert.StartsWith("Any clan", o.sub));
        }

        [Fact]
        public void Picking_toggles_drops_the_oldest_saves_and_clears()
        {
            Choose("ashen", 0, "tide");
            Open();
            ClickOn("Starting main clan unit (x1)");
            // The main unit slot holds one pick: a second card replaces the first, and clicking
            // the picked card again empties the slot.
            ClickCard("pyre_warden");
            Assert.Equal(new[] { "pyre_warden" }, Picks.For("main:ashen", "MainClanUnitPull"));
            Assert.NotNull(Drawn("Pyre Warden"));
            ClickCard("ember_squire");
            Assert.Equal(new[] { "ember_squire" }, Picks.For("main:ashen", "MainClanUnitPull"));
            ClickCard("ember_squire");
            Assert.Empty(Picks.For("main:ashen", "MainClanUnitPull"));

            // Two paths: a third drops the oldest.
            ClickOn("Champion upgrade paths (the two options offered)");
            ClickOn("Blaze 1");
            ClickOn("Ward 1");
            ClickOn("Fury 1");
            // Blaze 1, the oldest, was dropped; the kept list runs oldest first and is drawn
            // numbered.
            Assert.Equal(new[] { "cinder_knight_ward1", "cinder_knight_fury1" }, Picks.For("champion:ashen:0", "upgrade"));
            Assert.NotNull(Drawn("1. Ward 1"));

            ClickOn("Starting artifact (the draft options)");
            ClickOn("Lucky Coin");
            Assert.Equal(new[] { "lucky_coin" }, Picks.For("both:ashen|tide", "BlessingDraftReward"));
            // Each pick is saved at once as a tab-separated line of key, slot and id, and
            // reloading the file restores the upgrade picks too.
            Assert.Contains("both:ashen|tide\tBlessingDraftReward\tlucky_coin", File.ReadAllLines(PicksFile));
            Picks.Load(PicksFile);
            Assert.Equal(new[] { "cinder_knight_ward1", "cinder_knight_fury1" }, Picks.For("champion:ashen:0", "upgrade"));

            ClickOn("Infused card rewards (Wurmkin)");
            Assert.True(Infuse.Option.Value);
            ClickOn("✕ Close");
            // With picks and the infuse option set, the closed panel's button carries a dot; after
            // clearing it is plain again.
            Assert.NotNull(Drawn("Start picker ●"));
            Open();
            // Clearing resets the infuse option as well as every pick the panel shows.
            ClickOn("Clear everything shown");
            Assert.False(Infuse.Option.Value);
            Assert.Empty(Picks.For("both:ashen|tide", "BlessingDraftReward"));
            Assert.Empty(Picks.For("champion:ashen:0", "upgrade"));
            ClickOn("✕ Close");
            Assert.NotNull(Drawn("Start picker"));
        }

        [Fact]
        public void Options_show_as_game_cards_and_artifact_tooltips()
        {
            Choose("ashen", 0, "tide");
            Open();
            ClickOn("Starting main clan unit (x1)");
            // Each option is a live card UI on the plug-in's canvas; the ids are sorted so the
            // check does not depend on layout order.
            Assert.Equal(new[] { "ash_colossus", "ember_squire", "pyre_warden", "soot_hound" },
                CardUIs().Select(u => u.ShownState.GetCardData().GetID()).OrderBy(x => x));
            var first = CardUIs().First();
            var pos = ((RectTransform)first.transform).anchoredPosition;
            // Negating y turns the canvas position into the mouse coordinates, as ClickCard does;
            // two frames later the hovered card reports focus.
            StandIn.Mouse = new Vector2(pos.x, -pos.y);
            Frames(2);
            Assert.True(first.Focused);

            // The upgrade slot shows the champion with each path's first step.
            ClickOn("Champion upgrade paths (the two options offered)");
            // Each shown champion card carries exactly one upgrade, the first step of one path.
            Assert.Equal(new[] { "cinder_knight_blaze1", "cinder_knight_fury1", "cinder_knight_ward1" },
                CardUIs().Select(u => u.ShownState.GetCardStateModifiers().GetCardUpgrades().Single().GetUpgradeData().GetID()).OrderBy(x => x));

            ClickOn("Starting artifact (the draft options)");
            // Plain text until the rich text is rendered, on the next frame.
            StandIn.Mouse = Drawn("Old Map").Rect.center;
            // After one frame the tooltip's plain lines, clan and rarity then description, are
            // drawn; the next frame adds a rendered texture whose text keeps the colour markup.
            Frames(1);
            Assert.NotNull(Drawn("Any clan · Uncommon"));
            Assert.NotNull(Drawn("Allies gain +11 attack. At the start of each turn, gain 11 gold."));
            Frames(1);
            var tip = StandIn.Drawn.Single(d => d.Kind == "texture" && d.Texture is RenderTexture);
            Assert.Contains("<color=#ffcc00>+", tip.Text);
        }

        [Fact]
        public void Texts_are_Chinese_when_the_game_is()
        {
            I2.Loc.LocalizationManager.CurrentLanguage = "Chinese";
            Choose("ashen", 0, "wurmkin");
            // The button, slot labels and option info lines all follow the game's current
            // language.
            Assert.NotNull(Drawn("开局定制"));
            Open();
            Assert.NotNull(Drawn("开局主氏族单位（1 张）"));
            Assert.Equal("单位牌 · 3费 · 普通", plugin.Slots[1].options.Single(o => o.id == "ember_squire").info);
            // The game has no term for a room: the plug-in's own word stands.
            Assert.StartsWith("房间", plugin.Slots[3].options.Single(o => o.id == "forge_room").info);
            I2.Loc.LocalizationManager.CurrentLanguage = "English";
            // Switching back needs a different choice, here champion 1, so that the slots are
            // rebuilt with English texts.
            Choose("ashen", 1, "wurmkin");
            Assert.Equal("Units · cost 3 · Common", plugin.Slots[1].options.Single(o => o.id == "ember_squire").info);
        }
    }
}

/*
 * Checks three rules directly, without the panel: how the picks file is parsed, which scope a card
 * pull's clan flags give, and how text is cleaned of markup.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;
using ClassType = RunState.ClassType;

namespace MT2StartPicker.Tests
{
    // The rules the jobs rest on.
    public class RuleTests : Host
    {
        [Fact]
        public void Picks_file_skips_short_lines_later_lines_win_and_empty_ids_drop()
        {
            // The two-field line is skipped; the third line overrides the soot_hound one, its ids
            // split on runs of spaces and its fourth field is ignored; the blank line is skipped.
            File.WriteAllLines(PicksFile, new[]
            {
                "main:ashen\tMainClanUnitPull",
                "main:ashen\tMainClanUnitPull\tsoot_hound",
                "main:ashen\tMainClanUnitPull\tpyre_warden  ember_squire\tignored",
                "",
            });
            Picks.Load(PicksFile);
            Assert.Equal(new[] { "pyre_warden", "ember_squire" }, Picks.For("main:ashen", "MainClanUnitPull"));
        }

        [Fact]
        public void Pull_scope_follows_its_clan_flags()
        {
            Picks.FindStartSources(SM.GetAllGameData(), out var pulls, out _);
            var pull = pulls[0];
            var field = AccessTools.Field(typeof(CardPull), "classType");
            var expected = new (ClassType, Scope)[]
            {
                (ClassType.MainClass, Scope.Main), (ClassType.SubClass, Scope.Sub),
                (ClassType.MainClass | ClassType.SubClass, Scope.Both), (ClassType.ClanLess, Scope.Both),
                (ClassType.MainClass | ClassType.ClanLess, Scope.Main),
            };
            foreach (var (flags, scope) in expected)
            {
                // Overwriting the private flags on one real pull tries each mix in turn: the main
                // flag outranks the clanless one, while clanless alone counts as both.
                field.SetValue(pull, flags);
                Assert.Equal(scope, Picks.ScopeOfPull(pull));
            }
        }

        [Fact]
        public void Text_clean_strips_markup_and_null()
        {
            Assert.Equal("A B", Text.Clean("<b>A</b>\nB "));
            Assert.Equal("", Text.Clean(null));
        }
    }
}

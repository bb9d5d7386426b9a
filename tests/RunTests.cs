/*
 * Starts runs on a freshly loaded world, with picks set directly in the store, and checks the
 * resulting deck, start artifact draft, champion upgrade offer and card rewards. A reloaded world
 * rolls the same run, so a first run can record the random rolls and a second, with picks set, can
 * show that only the picked slots changed. Picks are looked up from the exact clan pair out to the
 * wildcard keys, and an empty list counts as no pick.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MT2StartPicker.Tests
{
    // Jobs 6 to 9: a run started on the stand-in game hands out the picks through the patches.
    public class RunTests : Host
    {
        List<string> Deck() => SM.GetDeckState().Select(c => c.GetCardData().GetID()).ToList();

        List<string> Ids(IEnumerable<CollectableRelicData> relics) => relics.Select(r => r.GetID()).ToList();

        CardState Reward(string id) => SM.AddCardToDeck(SM.GetAllGameData().FindCardData(id));

        [Fact]
        public void Start_cards_replace_the_rolls_of_kept_pulls_narrowest_key_first()
        {
            game = GameWorld.Load();
            Choose("ashen", 0, "tide");
            SM.StartRun();
            var rolled = Deck();
            // Taking whichever of the two ids was not rolled makes the replacement visible: if the
            // roll gave pyre_warden, ash_colossus is kept.
            string kept = new[] { "pyre_warden", "ash_colossus" }.First(id => id != rolled[1]);

            // The same seed rolls the same run; only the kept pulls change.
            game = GameWorld.Load();
            Choose("ashen", 0, "tide");
            Picks.Set("main:ashen", "MainClanUnitPull", new List<string> { kept });
            // The empty list on the exact pair is passed over, and ashen|* wins over *|tide, so
            // the clanless pull gives spike_trap.
            Picks.Set("both:ashen|tide", "ClanlessCardPull", new List<string>());
            Picks.Set("both:*|tide", "ClanlessCardPull", new List<string> { "forge_room" });
            Picks.Set("both:ashen|*", "ClanlessCardPull", new List<string> { "spike_trap" });
            Picks.Set("both:*|*", "ClanlessCardPull", new List<string> { "iron_golem" });
            SM.StartRun();
            // Only the second card, from the main unit pull, and the last, from the clanless pull,
            // differ from the recorded roll.
            Assert.Equal(new[] { rolled[0], kept, rolled[2], rolled[3], "spike_trap" }, Deck());

            // For another pair, the broadest key is what is left.
            SM.EndRun();
            Choose("wurmkin", 0, "ashen");
            SM.StartRun();
            // Wurmkin with Ashen matches none of the narrower keys, so only *|* applies.
            Assert.Equal("iron_golem", Deck().Last());
        }

        [Fact]
        public void Start_draft_offers_the_kept_artifacts_first_keeping_its_size()
        {
            Choose("ashen", 0, "tide");
            Picks.Set("both:ashen|tide", "BlessingDraftReward", new List<string> { "tidecallers_crown", "lucky_coin" });
            SM.StartRun();
            // The offer lists the kept artifacts in pick order.
            Assert.Equal(new[] { "tidecallers_crown", "lucky_coin" }, Ids(SM.GetStartDraftOffer()));

            // Owned, reserved and repeated ones are dropped, and the offer stays at two.
            SM.EndRun();
            SM.Relics.Add(SM.GetAllGameData().GetAllCollectableRelicData().Single(r => r.GetID() == "tidecallers_crown"));
            SM.ReservedRelicIds.Add("lucky_coin");
            Picks.Set("both:ashen|tide", "BlessingDraftReward", new List<string> { "tidecallers_crown", "lucky_coin", "old_map", "old_map", "star_shard" });
            SM.StartRun();
            // The owned crown and the reserved coin are skipped and old_map is taken once, leaving
            // old_map and star_shard.
            Assert.Equal(new[] { "old_map", "star_shard" }, Ids(SM.GetStartDraftOffer()));
        }

        [Fact]
        public void Champion_offer_leads_with_the_next_step_of_kept_paths_skipping_maxed()
        {
            Choose("ashen", 0, "tide");
            Picks.Set("champion:ashen:0", "upgrade", new List<string> { "cinder_knight_fury1", "cinder_knight_ward1" });
            SM.StartRun();
            var champion = SM.GetDeckState().Single(c => c.IsChampionCard());
            var tree = SM.GetMainClass().GetUpgradeTree(0);
            // The first steps of the kept paths lead the offer, in pick order.
            Assert.Equal(new[] { "cinder_knight_fury1", "cinder_knight_ward1" }, tree.GetRandomChoices(champion).Select(u => u.GetID()));

            // Each step taken stays on the champion, so a path's last owned step decides.
            foreach (var id in new[] { "cinder_knight_ward1", "cinder_knight_ward2", "cinder_knight_fury1", "cinder_knight_fury2", "cinder_knight_fury3" })
            {
                var upgrade = new CardUpgradeState();
                upgrade.Setup(SM.GetAllGameData().GetAllCardUpgradeData().Single(u => u.GetID() == id), false, false);
                champion.ApplyPermanentUpgrade(upgrade, SM, true, null);
            }
            // Ward's last owned step is ward2, so ward3 is offered; fury ends at fury3 and is
            // skipped, so the unkept blaze path fills the second place.
            Assert.Equal(new[] { "cinder_knight_ward3", "cinder_knight_blaze1" }, tree.GetRandomChoices(champion).Select(u => u.GetID()));
        }

        [Fact]
        public void Infused_runs_corrupt_card_rewards_but_not_curses()
        {
            // Indices 0, 50, 100, 150 and 200 are blank, leaving 200 old ids; the new run's id
            // makes 201, and trimming to 200 drops old1, so old2 comes first.
            File.WriteAllLines(RunsFile, Enumerable.Range(0, 205).Select(i => i % 50 == 0 ? " " : "old" + i));
            Choose("ashen", 0, "tide");
            Infuse.Option.Value = true;
            SM.StartRun();
            // The newest 200 ids are kept, blank lines dropped.
            var runs = File.ReadAllLines(RunsFile);
            Assert.Equal(200, runs.Length);
            Assert.Equal(new[] { "old2", SM.GetRunId() }, new[] { runs.First(), runs.Last() });
            // Cards dealt at run start are not corrupted; only rewards added later are.
            Assert.All(SM.GetDeckState(), c => Assert.False(c.HasTrait<CardTraitCorruptState>()));

            var card = Reward("ember_squire");
            Assert.True(card.HasTrait<CardTraitCorruptState>());
            // The reward gets a single upgrade, WurmkinInfusion, alongside the corrupt trait; none
            // of the three ids below gets the trait.
            Assert.Equal("WurmkinInfusion", card.GetCardStateModifiers().GetCardUpgrades().Single().GetUpgradeData().GetID());
            foreach (var id in new[] { "blight", "leech", "cinder_knight" })
                Assert.False(Reward(id).HasTrait<CardTraitCorruptState>());

            // A run started with the option off is not stamped.
            SM.EndRun();
            // The option is read when the run starts, so a reward in a run started with it off
            // stays plain.
            Infuse.Option.Value = false;
            SM.StartRun();
            Assert.False(Reward("ember_squire").HasTrait<CardTraitCorruptState>());
        }
    }
}

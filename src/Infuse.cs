using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace MT2StartPicker
{
    /// <summary>
    /// While the option is on, each new run is remembered by its id. In such a run every card
    /// added to the deck outside the start-of-run effects is Infused with the game's Corrupt
    /// upgrade. The run ids are kept in their own file, limited to the latest 200.
    /// </summary>
    internal static class Infuse
    {
        /// <summary>
        /// Null until Init binds it, which is why OnRunStarted checks for null.
        /// </summary>
        internal static ConfigEntry<bool> Option;
        /// <summary>
        /// Holds every id read from the file plus those stamped in this session. Only the file is
        /// cut to 200, so this set can grow past that.
        /// </summary>
        private static readonly HashSet<string> runs = new HashSet<string>();
        private static string file;
        private static CardUpgradeData upgrade;

        public static void Init(ConfigFile cfg, string runsFile)
        {
            Option = cfg.Bind("Rewards", "InfuseCardRewards", false,
                "新开的局里，所有卡牌奖励都带注能（虫裔） / " +
                "New runs: every card reward is Infused (Wurmkin)");
            file = runsFile;
            try
            {
                // Lines are trimmed and blank ones skipped. A read error is only logged, so the
                // set keeps whatever was read before it.
                if (File.Exists(file))
                    foreach (string c in File.ReadAllLines(file))
                        if (c.Trim().Length > 0)
                            runs.Add(c.Trim());
            }
            catch (Exception e) { Plugin.Log.LogWarning("reading " + file + ": " + e.Message); }
        }

        private static string RunId(SaveManager sm)
        {
            // A null SaveManager or a throwing GetRunId both give "", which ActiveFor treats as
            // not Infused.
            try { return sm?.GetRunId() ?? ""; } catch { return ""; }
        }

        internal static bool ActiveFor(SaveManager sm)
        {
            string id = RunId(sm);
            // An empty id never counts as Infused, even if the file holds a blank entry.
            return id.Length > 0 && runs.Contains(id);
        }

        /// <summary>Called at the very start of a new run. Stamps the run's id with the option.</summary>
        internal static void OnRunStarted(SaveManager sm)
        {
            if (Option == null || !Option.Value) return;
            string id = RunId(sm);
            // Add returns false for an id already known, so each run is written to the file only
            // once. The id stays in the set even if the write below fails.
            if (id.Length == 0 || !runs.Add(id)) return;
            // The file is reread rather than written from the set, so its lines stay in the order
            // they were added and the cut below drops the oldest.
            var all = File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToList()
                                        : new List<string>();
            all.Add(id);
            // With 203 lines, Skip(3) keeps the newest 200. Max(0, …) keeps the skip at zero when
            // there are fewer than 200.
            try { File.WriteAllLines(file, all.Skip(Math.Max(0, all.Count - 200))); }
            catch (Exception e) { Plugin.Log.LogWarning("saving " + file + ": " + e.Message); }
            Plugin.Log.LogInfo("card rewards are Infused in run " + id);
        }

        /// <summary>The Infusion upgrade, from the game data. Cached after the first lookup.</summary>
        private static CardUpgradeData InfusionUpgrade(SaveManager sm)
        {
            // Only a found upgrade is reused. A null result is looked up again on the next call.
            if (upgrade != null) return upgrade;
            AllGameData all = sm.GetAllGameData();
            // First choice is the starter upgrade of a Wurmkin class that carries the Corrupt trait.
            foreach (ClassData cls in all.GetAllClassDatas())
            {
                CardUpgradeData starter = null;
                // A class whose starter upgrade throws is treated as having none.
                try { starter = cls != null && cls.IsWurmkin ? cls.GetStarterCardUpgrade() : null; } catch { }
                if (starter == null) continue;
                // A null trait list counts as empty, so that class is skipped.
                bool isInfusion = (starter.GetTraitDataUpgrades() ?? new List<CardTraitData>())
                                   .Any(t => t.GetTraitStateName() == nameof(CardTraitCorruptState));
                if (isInfusion) return upgrade = starter;
            }
            // Otherwise look the upgrade up by name.
            return upgrade = all.GetAllCardUpgradeData()
                .FirstOrDefault(u => u != null && u.name == "TraitCorrupt");
        }

        /// <summary>Cards that get Infused: not champion cards, not cards already Corrupt,
        /// and not cards of the two excluded types.</summary>
        private static bool Wanted(CardState cs)
        {
            try
            {
                // Skipping cards that are already Corrupt keeps a card from being Infused twice.
                // Any exception means the card is left alone.
                if (cs == null || cs.IsChampionCard() || cs.HasTrait<CardTraitCorruptState>()) return false;
                CardType t = cs.GetCardType();
                return t != CardType.CURSE && t != CardType.PARASITE;
            }
            catch { return false; }
        }

        /// <summary>
        /// Every card added to the deck of an Infused run is Infused the moment it gets there.
        /// Cards added during the start-of-run effects are left alone.
        /// </summary>
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.AddCardToDeck))]
        private static class AddCardPatch
        {
            /// <summary>
            /// A __state of -1 tells Postfix to do nothing. That covers start-of-run effects, runs
            /// without the option, and errors.
            /// </summary>
            private static void Prefix(SaveManager __instance, out int __state)
            {
                __state = -1;
                try
                {
                    if (Patches.InStartOfRun || !ActiveFor(__instance)) return;
                    // The deck size before the add is the index of the first new card. With 10
                    // cards, the new card is at index 10.
                    __state = __instance.GetDeckState().Count;      // where this card will land
                }
                catch { }
            }

            private static void Postfix(SaveManager __instance, int __state)
            {
                if (__state < 0) return;
                try
                {
                    CardUpgradeData infusion = InfusionUpgrade(__instance);
                    if (infusion == null) return;
                    List<CardState> deck = __instance.GetDeckState();
                    // Every card from that index to the end is covered, so this also handles a
                    // call that appends more than one card.
                    for (int i = __state; i < deck.Count; i++)
                    {
                        CardState c = deck[i];
                        if (!Wanted(c)) continue;
                        // Each card gets its own CardUpgradeState.
                        var mod = new CardUpgradeState(); mod.Setup(infusion, false, false);
                        c.ApplyPermanentUpgrade(mod, __instance, true, null);
                        // A failed text refresh is ignored so the upgrade already applied still
                        // stands.
                        try { c.RefreshCardBodyTextLocalization(); } catch { }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("infusing a new card: " + e.Message);
                }
            }
        }
    }
}

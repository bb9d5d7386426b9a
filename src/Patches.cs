using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace MT2StartPicker
{
    // --- game hooks ------------------------------------------------------------

    internal static class Patches
    {
        /// <summary>
        /// True only while ApplyStartOfRunRelicEffects runs. Its Finalizer clears it even when that
        /// method throws.
        /// </summary>
        internal static bool InStartOfRun { get; private set; }

        /// <summary>
        /// Null class ids become "*" in Context.
        /// </summary>
        private static Context RunContext(SaveManager sm) => new Context(
            sm.GetMainClass()?.GetID(),
            sm.GetMainChampionIndex(),
            sm.GetSubClass()?.GetID());

        private static int pregenDistance = -1;      // distance of the reward being pregenerated, -1 when none

        /// <summary>
        /// Marks the start-of-run effects; once they finish, the run is stamped for the
        /// Infusion option.
        /// </summary>
        [HarmonyPatch(typeof(RelicManager), nameof(RelicManager.ApplyStartOfRunRelicEffects))]
        private static class StartOfRun
        {
            private static void Prefix() => InStartOfRun = true;
            /// <summary>
            /// The Finalizer runs whether or not the effects threw, so the flag is cleared and the
            /// run is stamped either way. The exception is handed back unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                InStartOfRun = false;
                try { Infuse.OnRunStarted(Plugin.SM); }     // stamp this run for the reward Infusion feature
                catch (Exception e) { Plugin.Log.LogWarning("infuse option: " + e.Message); }
                return __exception;
            }
        }

        /// <summary>
        /// A start-of-run showcase pull hands out the kept start card instead of the rolled ones.
        /// </summary>
        [HarmonyPatch(typeof(CardPull), nameof(CardPull.CollectCards))]
        private static class CardPullPatch
        {
            /// <summary>
            /// The count before the call marks where the newly added cards begin. A null list
            /// counts as 0.
            /// </summary>
            private static void Prefix(List<CardData> collectedCards, out int __state)
                => __state = collectedCards?.Count ?? 0;

            private static void Postfix(CardPull __instance, List<CardData> collectedCards,
                                        SaveManager saveManager, int __state)
            {
                // Only showcase pulls during the start of the run that added cards.
                if (!InStartOfRun || !__instance.ShowcaseAtRunStart || collectedCards == null
                    || collectedCards.Count <= __state) return;
                try
                {
                    List<string> ids = Picks.Lookup(RunContext(saveManager),
                        Picks.ScopeOfPull(__instance), __instance.name);
                    // With no kept pick, the rolled cards stay.
                    if (ids.Count == 0) return;                 // full random
                    // Only the first kept id is used. An id that is not found leaves the roll as
                    // it is.
                    CardData card = saveManager.GetAllGameData().FindCardData(ids[0]);
                    if (card == null) return;
                    // Every newly added entry becomes the same card, and earlier entries are
                    // untouched. Going from 3 to 5 cards replaces indexes 3 and 4.
                    for (int i = __state; i < collectedCards.Count; i++)
                        collectedCards[i] = card;
                    Plugin.Log.LogInfo("start card " + __instance.name + ": " + card.name);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("start card pick failed: " + e);
                }
            }
        }

        /// <summary>Remembers the distance of the relic reward being pregenerated.</summary>
        [HarmonyPatch(typeof(RelicDraftRewardData), "PregenerateRelicRewards")]
        private static class PregenPatch
        {
            /// <summary>
            /// The Finalizer resets this to -1 even on a throw, so a later draft outside
            /// pregeneration does not read a stale distance.
            /// </summary>
            private static void Prefix(RewardState.Location location) => pregenDistance = location.Distance;

            private static Exception Finalizer(Exception __exception)
            {
                pregenDistance = -1;
                return __exception;
            }
        }

        /// <summary>
        /// The artifact draft at distance zero offers the kept artifacts first, then the rest of
        /// the rolled ones, keeping the offer's size.
        /// </summary>
        [HarmonyPatch(typeof(RelicDraftRewardData), "GetRelicsFromClasses")]
        private static class DraftPatch
        {
            private static void Postfix(RelicDraftRewardData __instance, SaveManager saveManager,
                                        List<CollectableRelicData> outList, PregeneratedRewardID pregenId)
            {
                // A pregenerated id carries its own location. Otherwise the distance comes from a
                // pregeneration in progress, or is -1 outside one.
                int distance = pregenId != null ? pregenId.location.Distance : pregenDistance;
                if (distance != 0 || outList == null || outList.Count == 0 || saveManager == null) return;
                try
                {
                    List<string> ids = Picks.Lookup(RunContext(saveManager), Scope.Both, __instance.name);
                    if (ids.Count == 0) return;
                    // If the field does not hold a RelicPool, every lookup gives null, want stays
                    // empty and the offer is left as rolled.
                    RelicPool pool = Picks.DraftPool.GetValue(__instance) as RelicPool;
                    // Relics the run already has or has reserved are dropped, and so are repeats.
                    List<CollectableRelicData> want = ids
                        .Select(id => pool?.FindRelic(id))
                        .Where(r => r != null && !saveManager.GetHasRelic(r) && !saveManager.IsRelicReserved(r.GetID()))
                        .Distinct()
                        .ToList();
                    if (want.Count == 0) return;
                    int count = outList.Count;
                    // For a size of 3 with want [A] and a roll of [B, A, C], the offer is [A, B,
                    // C]. With four wanted relics, only the first three are offered.
                    List<CollectableRelicData> offered = want
                        .Concat(outList.Where(r => !want.Contains(r)))
                        .Take(count)
                        .ToList();
                    // The list is refilled in place because the caller keeps its own reference to
                    // it.
                    outList.Clear();
                    outList.AddRange(offered);
                    Plugin.Log.LogInfo($"start artifacts {__instance.name}@{distance}: " +
                                       string.Join(", ", offered.Select(r => r.name)));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("start artifact pick failed: " + e);
                }
            }
        }

        /// <summary>
        /// The main champion's upgrade choices offer the next step of the kept upgrade trees first,
        /// skipping trees that are maxed out, and keep the offer's size.
        /// </summary>
        [HarmonyPatch(typeof(CardUpgradeTreeData), "GetRandomChoices")]
        private static class UpgradePatch
        {
            private static void Postfix(CardUpgradeTreeData __instance, CardState championCard,
                                        ref List<CardUpgradeData> __result)
            {
                if (__result == null || __result.Count == 0 || championCard == null) return;
                try
                {
                    SaveManager sm = Plugin.SM;
                    ClassData main = sm?.GetMainClass();
                    // Only the tree of the main class's chosen champion is changed.
                    if (main == null || main.GetUpgradeTree(sm.GetMainChampionIndex()) != __instance) return;
                    List<string> ids = Picks.Lookup(RunContext(sm), Scope.Champion, "upgrade");
                    if (ids.Count == 0) return;
                    List<CardUpgradeState> owned = championCard.GetCardStateModifiers().GetCardUpgrades();
                    var want = new List<CardUpgradeData>();
                    foreach (string id in ids)
                    {
                        CardUpgradeTreeData.UpgradeTree tree = __instance.GetUpgradeTrees()
                            .FirstOrDefault(t => t.GetFirstUpgrade()?.GetID() == id);
                        if (tree == null) continue;
                        CardUpgradeData next = null;
                        bool hasNext = false, maxed = false;
                        // Owned steps of this tree follow each other, so the last one decides the
                        // result: either its next step, or the tree is maxed.
                        foreach (CardUpgradeState state in owned)
                        {
                            if (tree.GetNextUpgradeIfHasUpgrade(state, ref next)) { hasNext = true; continue; }
                            if (tree.UpgradeIsMaxedOut(state)) { maxed = true; break; }
                        }
                        // If none of the champion's upgrades belong to this tree, its first step
                        // is offered.
                        if (!hasNext && !maxed) next = tree.GetFirstUpgrade();
                        if (next != null && !maxed) want.Add(next);
                    }
                    if (want.Count == 0) return;
                    int count = __result.Count;
                    // Through the ref, the game receives this new list instead of the original.
                    __result = want
                        .Concat(__result.Where(u => !want.Contains(u)))
                        .Take(count)
                        .ToList();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("champion upgrade pick failed: " + e);
                }
            }
        }
    }
}

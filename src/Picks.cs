/*
 * Keeps the player's picks in memory by context key and slot, loads them from a tab-separated text
 * file and writes every change back to it. Lookups walk a context's keys from narrowest to widest.
 * It also reads the game data for the start sources a pick can apply to: showcase card pulls and
 * the start artifact draft on covenant effects, with a fallback by asset name for the draft.
 * BuildSlots turns those sources and the champion's upgrade tree into Slots of sorted Options.
 * Save does nothing until Load has set the file path, and most reflected field reads fall back to
 * a default when they fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MT2StartPicker
{
    /// <summary>
    /// The player's recorded choices, kept in run-scoped contexts.
    /// </summary>
    internal static class Picks
    {
        /// <summary>
        /// The outer key is a scope key such as "main:X" or "both:X|Y", the inner key is a slot
        /// name, and the value is the ordered list of picked ids.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, List<string>>> byContext
            = new Dictionary<string, Dictionary<string, List<string>>>();

        private static string file;

        /// <summary>
        /// Replaces everything in memory. Each line is context, tab, slot, tab, then ids separated
        /// by spaces, so "main:X\tupgrade\tA B" gives the list [A, B]. Lines with fewer than three
        /// fields are skipped, extra fields are ignored, and a later line for the same context and
        /// slot overwrites an earlier one.
        /// </summary>
        public static void Load(string path)
        {
            // The path is kept even when the file is absent, so the first Set creates it.
            file = path;
            byContext.Clear();
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split('\t');
                if (f.Length < 3) continue;
                Get(f[0])[f[1]] = f[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        /// <summary>
        /// Rewrites the whole file from memory. Empty lists are not written, so setting a slot to
        /// no ids removes it from the file. A failed write is only logged, and the in-memory picks
        /// stay as they are.
        /// </summary>
        private static void Save()
        {
            if (file == null) return;
            var lines = new List<string>();
            foreach (var c in byContext)
                foreach (var s in c.Value)
                    if (s.Value.Count > 0) lines.Add(c.Key + "\t" + s.Key + "\t" + string.Join(" ", s.Value));
            try { File.WriteAllLines(file, lines); }
            catch (Exception e) { Plugin.Log.LogWarning($"could not save picks: {e.Message}"); }
        }

        /// <summary>
        /// Creates the inner dictionary on demand. Only Load and Set go through here, so reading
        /// with For never adds entries.
        /// </summary>
        private static Dictionary<string, List<string>> Get(string ctx)
        {
            if (!byContext.TryGetValue(ctx, out var c)) byContext[ctx] = c = new Dictionary<string, List<string>>();
            return c;
        }

        /// <summary>
        /// Returns the stored list itself when one exists, and a fresh empty list for an unknown
        /// context or slot.
        /// </summary>
        public static List<string> For(string scopeKey, string slot)
            => byContext.TryGetValue(scopeKey, out var c) && c.TryGetValue(slot, out var v) ? v : new List<string>();

        public static void Set(string scopeKey, string slot, List<string> ids)
        {
            // Null and empty ids are dropped before storing, and the file is rewritten at once.
            Get(scopeKey)[slot] = ids.Where(x => !string.IsNullOrEmpty(x)).ToList();
            Save();
        }

        /// The picks that apply right now: most specific context first.
        public static List<string> Lookup(Context run, Scope scope, string slot)
        {
            // Returns the first list in the chain that holds a non-empty id. For Both with main
            // "A" and sub "B" it tries "both:A|B", "both:A|*", "both:*|B" and then "both:*|*". If
            // nothing matches, the new empty list means no pick, and callers leave the game's roll
            // alone.
            foreach (var k in run.LookupKeys(scope))
            {
                var v = For(k, slot);
                if (v.Any(x => !string.IsNullOrEmpty(x))) return v;
            }
            return new List<string>();
        }

        // ------------------------------------------------------------------
        // What the game offers at run start, read from the save's game data.
        // ------------------------------------------------------------------

        /// Which line a card pull belongs to, read from its own clan-type flags.
        public static Scope ScopeOfPull(CardPull p)
        {
            // A failed read gives MainClass, so an unreadable pull counts as a Main pull.
            var t = PullClassType(p);
            bool main = t.HasFlag(RunState.ClassType.MainClass), sub = t.HasFlag(RunState.ClassType.SubClass);
            // Both flags set, or neither, gives Both. MainClass alone gives Main, and SubClass
            // alone gives Sub.
            return main == sub ? Scope.Both : main ? Scope.Main : Scope.Sub;
        }

        /// <summary>
        /// Field handles are resolved once. If one is missing it is null, and the GetValue calls
        /// below then throw inside their try blocks and fall back to a default.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PullsField =
            HarmonyLib.AccessTools.Field(typeof(CardSetBuilder), "paramCardPulls");
        private static readonly System.Reflection.FieldInfo PullPool =
            HarmonyLib.AccessTools.Field(typeof(CardPull), "cardPool");
        private static readonly System.Reflection.FieldInfo PullClass =
            HarmonyLib.AccessTools.Field(typeof(CardPull), "classType");
        private static readonly System.Reflection.FieldInfo PullCopies =
            HarmonyLib.AccessTools.Field(typeof(CardPull), "numCopies");
        private static readonly System.Reflection.FieldInfo PullRarity =
            HarmonyLib.AccessTools.Field(typeof(CardPull), "cardRarity");
        private static readonly System.Reflection.FieldInfo PullHasRarity =
            HarmonyLib.AccessTools.Field(typeof(CardPull), "hasRarityCondition");

        /// <summary>
        /// Also used by the artifact draft patch to reach the draft's relic pool.
        /// </summary>
        internal static readonly System.Reflection.FieldInfo DraftPool =
            HarmonyLib.AccessTools.Field(typeof(RelicDraftRewardData), "draftPool");
        private static readonly System.Reflection.FieldInfo DraftClass =
            HarmonyLib.AccessTools.Field(typeof(RelicDraftRewardData), "classType");
        private static readonly System.Reflection.FieldInfo DraftIgnoreClass =
            HarmonyLib.AccessTools.Field(typeof(RelicDraftRewardData), "ignoreClassFilter");
        private static readonly System.Reflection.FieldInfo DraftCount =
            HarmonyLib.AccessTools.Field(typeof(RelicDraftRewardData), "draftOptionsCount");

        /// <summary>Showcase pulls and the start draft that the clans grant at game start.</summary>
        public static void FindStartSources(AllGameData gd, out List<CardPull> pulls, out RelicDraftRewardData draft)
        {
            pulls = new List<CardPull>();
            draft = null;
            // Takes each showcase pull once, across all covenant effects. The draft is the first
            // grant that is a relic draft.
            foreach (var covenant in gd.GetAllCovenantDatas())
            {
                if (covenant == null) continue;
                foreach (var effect in covenant.GetEffects() ?? new List<RelicEffectData>())
                {
                    CardSetBuilder csb = null;
                    // Effects that fail to give a card set builder or a grant are skipped.
                    try { csb = effect.GetParamCardSetBuilder(); } catch { }
                    if (csb != null && PullsField?.GetValue(csb) is List<CardPull> ps)
                        foreach (var p in ps)
                            if (p != null && p.ShowcaseAtRunStart && !pulls.Contains(p)) pulls.Add(p);

                    GrantableRewardData grant = null;
                    try { grant = effect.GetParamGrantableReward(); } catch { }
                    if (draft == null && grant is RelicDraftRewardData d) draft = d;
                }
                // Stops after the first covenant at which both kinds have been found, so pulls on
                // later covenants are not collected.
                if (pulls.Count > 0 && draft != null) break;
            }

            // Otherwise fall back to the start draft asset by its name.
            if (draft == null)
                draft = Resources.FindObjectsOfTypeAll<RelicDraftRewardData>()
                    .FirstOrDefault(r => r != null && r.name == StartDraftName);
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also finds loaded assets that are not in a scene.
        /// </summary>
        internal const string StartDraftName = "BlessingDraftReward";

        /// How many options the draft offers; two if it can't be read.
        public static int DraftSize(RelicDraftRewardData d)
        {
            // The field holds a uint, and unboxing needs that exact type before the cast to int.
            // Any failure gives 2.
            try { return (int)(uint)DraftCount.GetValue(d); } catch { return 2; }
        }

        public static uint Copies(CardPull p)
        {
            // Any failure gives one copy.
            try { return (uint)PullCopies.GetValue(p); } catch { return 1; }
        }

        public static RunState.ClassType PullClassType(CardPull p)
        {
            try { return (RunState.ClassType)PullClass.GetValue(p); } catch { return RunState.ClassType.MainClass; }
        }

        /// <summary>
        /// Builds what can be promised: the starting artifact, each start pull by the clan(s) it
        /// applies to, and the champion's first upgrade.
        /// </summary>
        public static List<Slot> BuildSlots(SaveManager sm, ClassData main, int champion, ClassData sub)
        {
            // Slots come in this order: artifact, then pulls, then upgrade. Each is added only
            // when its source is found.
            var slots = new List<Slot>();
            FindStartSources(sm.GetAllGameData(), out var pulls, out var draft);

            // ---- The starting artifact: the option the game's own draft would offer.
            if (draft != null)
            {
                // The number of picks equals the draft size, so as many artifacts can be kept as
                // the draft offers.
                var promise = new Slot
                {
                    kind = SlotKind.Artifact, scope = Scope.Both, key = draft.name,
                    picks = DraftSize(draft),
                    label = Plugin.T("开局神器（二选一的选项）", "Starting artifact (the draft options)"),
                };
                var pool = new List<CollectableRelicData>();
                try
                {
                    var rpool = (RelicPool)DraftPool.GetValue(draft);
                    var recent = new List<string>();
                    var ct = (RunState.ClassType)DraftClass.GetValue(draft);
                    // With the class filter ignored the whole pool is offered. Otherwise the
                    // candidates join the relics of each flagged clan that is chosen and the
                    // clanless relics.
                    if ((bool)DraftIgnoreClass.GetValue(draft))
                        pool.AddRange(RelicPoolHelper.GetAllRelics(rpool, sm, recent));
                    else
                    {
                        if (ct.HasFlag(RunState.ClassType.MainClass) && main != null)
                            pool.AddRange(RelicPoolHelper.GetNonStartingRelicsForClass(rpool, sm, main, recent));
                        if (ct.HasFlag(RunState.ClassType.SubClass) && sub != null)
                            pool.AddRange(RelicPoolHelper.GetNonStartingRelicsForClass(rpool, sm, sub, recent));
                        if (ct.HasFlag(RunState.ClassType.ClanLess))
                            pool.AddRange(RelicPoolHelper.GetNonClassRelics(rpool, sm, recent));
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"artifact candidates: {e}"); }

                // Relics present under more than one flag appear once. The second line of each
                // option is its clan prefix followed by its rarity name.
                foreach (var r in pool.Distinct())
                {
                    Sprite icon = null; try { icon = r.GetIcon(); } catch { }
                    promise.options.Add(new Option
                    {
                        id = r.GetID(), data = r, icon = icon,
                        name = Text.Clean(Text.Safe(r.GetName)),
                        sub = ClanPrefix(r.GetLinkedClass(), main, sub)
                              + Text.Safe(() => Text.RarityName(r.GetRarity())),
                        info = Text.Clean(Text.Safe(r.GetDescription)),
                        rich = Text.Safe(r.GetDescription),
                    });
                }
                // Ordinal sort by display name, so order follows character codes and not the
                // culture.
                promise.options.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                slots.Add(promise);
            }

            // ---- The start pulls: each grants cards of its own clan.
            foreach (var p in pulls)
            {
                var t = PullClassType(p);
                bool mainC = t.HasFlag(RunState.ClassType.MainClass);
                bool subC = t.HasFlag(RunState.ClassType.SubClass);
                var scope = ScopeOfPull(p);
                // Pulls for a clan that is not chosen are skipped. A Both pull is kept when either
                // class is chosen or the pull is clanless.
                if (scope == Scope.Main && main == null) continue;
                if (scope == Scope.Sub && sub == null) continue;
                if (scope == Scope.Both && main == null && sub == null && !t.HasFlag(RunState.ClassType.ClanLess))
                    continue;

                var cards = new List<CardData>();
                try
                {
                    var pool = (CardPool)PullPool.GetValue(p);
                    var rarity = (CollectableRarity)PullRarity.GetValue(p);
                    bool hasRarity = (bool)PullHasRarity.GetValue(p);
                    // Clan pulls use the player's metagame level for that clan, while the clanless
                    // pull uses an overload without a class level.
                    if (mainC && main != null)
                        cards.AddRange(CardPoolHelper.GetCardsForClass(pool, main, sm.GetClassLevelInMetagame(main.GetID()), rarity, null, sm, null, hasRarity));
                    if (subC && sub != null)
                        cards.AddRange(CardPoolHelper.GetCardsForClass(pool, sub, sm.GetClassLevelInMetagame(sub.GetID()), rarity, null, sm, null, hasRarity));
                    if (t.HasFlag(RunState.ClassType.ClanLess))
                        cards.AddRange(CardPoolHelper.GetCardsForClass(pool, null, rarity, null, sm, null, hasRarity, false));
                }
                catch (Exception e) { Plugin.Log.LogWarning($"card candidates for {p.name}: {e}"); }

                // The label says unit only when every candidate is a Unit. No candidates counts as
                // card.
                bool units = cards.Count > 0 && cards.All(c => c.GetCardType() == CardType.Unit);
                string clan = mainC && subC ? Plugin.T("主/副氏族", "main/allied clan")
                    : mainC ? Plugin.T("主氏族", "main clan")
                    : subC ? Plugin.T("副氏族", "allied clan")
                    : Plugin.T("无派系", "clanless");
                string kind = units ? Plugin.T("单位", "unit") : Plugin.T("卡", "card");
                // The key is the pull's asset name and the scope comes from ScopeOfPull, matching
                // how the card pull patch looks the pick up. Only the first id is used there,
                // hence one pick.
                var slot = new Slot
                {
                    kind = SlotKind.Card, scope = scope, key = p.name, picks = 1,
                    label = Plugin.T($"开局{clan}{kind}（{Copies(p)} 张）",
                                     $"Starting {clan} {kind} (x{Copies(p)})"),
                };
                foreach (var c in cards.Distinct())
                    slot.options.Add(new Option
                    {
                        id = c.GetID(), data = c,
                        name = Text.Clean(Text.Safe(c.GetName)),
                        info = Text.CardInfo(c),
                    });
                // Options are sorted by name as for the artifact.
                slot.options.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                slots.Add(slot);
            }

            // ---- The champion's first upgrade: the two paths it grows in.
            CardUpgradeTreeData tree = null;
            try { tree = main?.GetUpgradeTree(champion); } catch { }
            if (tree != null)
            {
                // Scope Champion and the key "upgrade" match the champion upgrade patch's lookup.
                // Option ids are each tree's first upgrade id, which that patch matches against
                // the trees.
                var slot = new Slot { kind = SlotKind.Upgrade, scope = Scope.Champion, key = "upgrade",
                    picks = 2, label = Plugin.T("勇者升级路线（升级时给的两个选项）",
                                                "Champion upgrade paths (the two options offered)") };
                foreach (var path in tree.GetUpgradeTrees())
                {
                    var u = path.GetFirstUpgrade();
                    // Trees without a first upgrade cannot be identified, so they are left out.
                    if (u == null) continue;
                    slot.options.Add(new Option { id = u.GetID(), data = path,
                        name = Text.UpgradeName(u), info = Text.UpgradeDesc(u) });
                }
                slots.Add(slot);
            }

            return slots;
        }

        /// <summary>
        /// A relic with no linked clan gets the any-clan prefix. Otherwise the cleaned clan title
        /// comes first, followed by " · ".
        /// </summary>
        private static string ClanPrefix(ClassData linked, ClassData main, ClassData sub)
        {
            if (linked == null) return Plugin.T("通用 · ", "Any clan · ");
            string t = Text.Clean(Text.Safe(linked.GetTitle));
            return t + " · ";
        }
    }
}

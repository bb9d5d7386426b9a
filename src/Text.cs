/*
 * Builds plain display strings from game data. Clean strips markup tags and line breaks, and Safe
 * turns a thrown exception or a null result into an empty string, so one failing getter blanks
 * only its own field. Card and rarity labels come from the game's localization through Term, with
 * the pair of literals passed to Plugin.T used when no translation is found.
 */
using System;
using System.Text.RegularExpressions;

namespace MT2StartPicker
{
    // The game's own descriptions carry its TextMesh Pro markup (<style>, ...).
    internal static class Text
    {
        /// <summary>
        /// Matches any span from "&lt;" to the next "&gt;", so "&lt;b&gt;5&lt;/b&gt; damage"
        /// becomes "5 damage".
        /// </summary>
        static readonly Regex Tags = new Regex("<[^>]+>", RegexOptions.Compiled);

        /// <summary>
        /// Null or empty input gives ""; tags are removed first, then newlines become spaces and
        /// the ends are trimmed.
        /// </summary>
        public static string Clean(string s) => string.IsNullOrEmpty(s) ? "" : Tags.Replace(s, "").Replace("\n", " ").Trim();

        public static string Safe(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }

        public static string CardInfo(CardData c)
        {
            var type  = Safe(() => TypeName(c.GetCardType()));
            var rare  = Safe(() => RarityName(c.GetRarity()));
            // The cost type is compared by its enum name; a card that consumes the remaining
            // energy shows "X" instead of a number.
            var cost  = Safe(() => c.GetCostType().ToString() == "ConsumeRemainingEnergy" ? "X" : c.GetCost().ToString());
            // The second form reads like "Spell · cost 2 · Common".
            return Plugin.T($"{type} · {cost}费 · {rare}", $"{type} · cost {cost} · {rare}");
        }

        public static string UpgradeName(CardUpgradeData u) => Clean(Safe(() => u.GetUpgradeTitleKey().Localize()));

        public static string UpgradeDesc(CardUpgradeData u) => Clean(
            Safe(() => u.GetUpgradeDescriptionKey().Localize(new CardEffectLocalizationContext((ILocalizationEffectPower)u))));

        static string TypeName(CardType t)
        {
            switch (t)
            {
                case CardType.Spell:             return Term("Compendium_Filter_CardType_Spell", Plugin.T("法术", "Spell"));
                case CardType.Monster:           return Term("Compendium_Filter_CardType_Monster", Plugin.T("单位", "Unit"));
                case CardType.Equipment:         return Term("Compendium_Filter_CardType_Equipment", Plugin.T("装备", "Equipment"));
                case CardType.TrainRoomAttachment: return Term("Compendium_Filter_CardType_TrainRoomAttachment", Plugin.T("房间", "Room"));
                // Unlisted card types show their raw enum name without translation.
                default: return t.ToString();
            }
        }

        internal static string RarityName(CollectableRarity r)
        {
            switch (r)
            {
                case CollectableRarity.Common:    return Term("CardRarity_Common", Plugin.T("普通", "Common"));
                case CollectableRarity.Uncommon:  return Term("CardRarity_Uncommon", Plugin.T("罕见", "Uncommon"));
                case CollectableRarity.Rare:      return Term("CardRarity_Rare", Plugin.T("稀有", "Rare"));
                case CollectableRarity.Champion:  return Term("CardRarity_Champion", Plugin.T("勇者", "Champion"));
                default: return r.ToString();
            }
        }

        /// <summary>
        /// Returns the game's translation when the key has one and the result is non-blank; a
        /// missing key, a blank result or any exception falls back to the given string.
        /// </summary>
        static string Term(string key, string fallback)
        {
            try
            {
                if (key.HasTranslation())
                {
                    var v = key.Localize();
                    // A result marked with ">>" is treated as a miss.
                    if (!string.IsNullOrWhiteSpace(v) && !v.Contains(">>")) return v;
                }
            }
            catch { }
            return fallback;
        }
    }
}

// Stand-in for the game loading its data and screens: a plain host that lets the plug-in's code
// run. It is not the game; it makes one small fixed world (three clans, their champions, cards
// and relics, one covenant with the start pulls and the start draft) with a seeded random.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public static class GameWorld
{
    /// <summary>The world's random: seeded, so the same steps roll the same runs.</summary>
    public static System.Random Random { get; private set; } = new System.Random(1);

    // Per clan: id, title, two champions with their three upgrade paths, then the clan's units
    // and spells as name:rarity (C, U, R; a spell marked X costs the remaining energy).
    private static readonly string[][] Clans =
    {
        new[] { "ashen", "Ashen Order", "Cinder Knight", "Blaze,Ward,Fury", "Ash Prophet", "Omen,Pyre,Veil",
                "Ember Squire:C,Soot Hound:C,Pyre Warden:U,Ash Colossus:R", "Kindle:C,Firestorm:U,Last Ember:RX" },
        new[] { "tide", "Tidecallers", "Wave Warden", "Surge,Shell,Current", "Deep Oracle", "Pearl,Mist,Abyss",
                "Reef Guard:C,Gull Scout:C,Tide Singer:U,Leviathan:R", "Splash:C,Undertow:U,Deluge:RX" },
        new[] { "wurmkin", "Wurmkin", "Burrow Mother", "Brood,Husk,Maw", "Coil King", "Venom,Scale,Hunger",
                "Grub:C,Burrower:C,Rot Wyrm:U,Elder Wurm:R", "Infest:C,Molt:U,Devour:RX" },
    };

    /// <summary>
    /// Loads the world, its managers and screens, with the run setup screen active and its
    /// default choice made (the first clan, its first champion, the second clan).
    /// </summary>
    public static AllGameManagers Load()
    {
        Random = new System.Random(1);
        I2.Loc.LocalizationManager.terms.Clear();
        AddTerms();
        var data = new AllGameData();
        var units = new CardPool { name = "UnitsPool" };
        var clanCards = new CardPool { name = "ClanCardsPool" };
        var clanless = new CardPool { name = "ClanlessPool" };
        int relicCount = 0;
        foreach (var c in Clans)
        {
            var clan = new ClassData { name = c[1], id = c[0], title = c[1], IsWurmkin = c[0] == "wurmkin" };
            for (int i = 2; i < 6; i += 2)
            {
                clan.champions.Add(Card(data, c[i], CardType.Unit, CollectableRarity.Champion, clan, 0));
                var tree = new CardUpgradeTreeData { name = c[i] + " paths" };
                foreach (var path in c[i + 1].Split(','))
                {
                    var t = new CardUpgradeTreeData.UpgradeTree();
                    for (int level = 1; level <= 3; level++)
                        t.levels.Add(Upgrade(data, Id(c[i]) + "_" + Id(path) + level, $"{path} {level}",
                            $"{c[i]} gains <b>+{level * 10}</b> attack."));
                    tree.trees.Add(t);
                }
                clan.trees.Add(tree);
            }
            foreach (var (list, type) in new[] { (c[6], CardType.Unit), (c[7], CardType.Spell) })
                foreach (var entry in list.Split(','))
                {
                    var card = Card(data, entry.Split(':')[0], type, Rarity(entry.Split(':')[1]), clan, 1 + data.cards.Count % 3);
                    if (entry.EndsWith("X")) card.costType = CardData.CostType.ConsumeRemainingEnergy;
                    clanCards.cards.Add(card);
                    if (type == CardType.Unit) units.cards.Add(card);
                }
            foreach (var (relic, rarity) in new[] { ("Sigil", CollectableRarity.Common), ("Banner", CollectableRarity.Uncommon), ("Crown", CollectableRarity.Rare) })
                Relic(data, $"{c[1]} {relic}", rarity, clan, ++relicCount);
            data.classes.Add(clan);
        }
        var wurmkin = data.classes.First(c => c.IsWurmkin);
        wurmkin.starterUpgrade = Upgrade(data, "WurmkinInfusion", "Infused", "Gains <b>Corrupt</b>.", "CardTraitCorruptState");
        Upgrade(data, "TraitCorrupt", "Corrupt", "Gains <b>Corrupt</b>.", "CardTraitCorruptState");
        clanless.cards.Add(Card(data, "Iron Golem", CardType.Unit, CollectableRarity.Uncommon, null, 3));
        clanless.cards.Add(Card(data, "Healing Salve", CardType.Spell, CollectableRarity.Common, null, 1));
        clanless.cards.Add(Card(data, "Spike Trap", CardType.Equipment, CollectableRarity.Common, null, 1));
        clanless.cards.Add(Card(data, "Forge Room", CardType.TrainRoomAttachment, CollectableRarity.Rare, null, 2));
        Card(data, "Blight", CardType.CURSE, CollectableRarity.Common, null, 0);
        Card(data, "Leech", CardType.PARASITE, CollectableRarity.Common, null, 0);
        foreach (var (relic, rarity) in new[] { ("Lucky Coin", CollectableRarity.Common), ("Old Map", CollectableRarity.Uncommon), ("Star Shard", CollectableRarity.Rare) })
            Relic(data, relic, rarity, null, ++relicCount);

        var covenant = new CovenantData { name = "Covenant0" };
        covenant.effects.Add(new RelicEffectData(new CardSetBuilder(new List<CardPull>
        {
            new CardPull("MainClanUnitPull", units, RunState.ClassType.MainClass, 1, null),
            new CardPull("AlliedClanCardPull", clanCards, RunState.ClassType.SubClass, 2, CollectableRarity.Common),
            new CardPull("ClanlessCardPull", clanless, RunState.ClassType.ClanLess, 1, null),
        }), null));
        covenant.effects.Add(new RelicEffectData(null, new RelicDraftRewardData("BlessingDraftReward", data.relics,
            RunState.ClassType.MainClass | RunState.ClassType.SubClass | RunState.ClassType.ClanLess, 2)));
        data.covenants.Add(covenant);
        return Managers(data);
    }

    private static AllGameManagers Managers(AllGameData data)
    {
        var agm = new AllGameManagers { data = data, screenManager = new ScreenManager() };
        agm.saveManager = new SaveManager { managers = agm };
        agm.relicManager = new RelicManager { saveManager = agm.saveManager };

        var setup = new GameObject("RunSetupScreen").AddComponent<RunSetupScreen>();
        setup.Choose(data.classes[0], 0, data.classes[1]);
        var heading = new GameObject("Heading", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        heading.transform.SetParent(setup.transform, false);
        heading.font = new TMP_FontAsset { name = "GameFont SDF" };
        heading.text = "Choose your clans";
        agm.screenManager.screens[ScreenName.RunSetup] = setup;

        var deck = new GameObject("DeckScreen").AddComponent<DeckScreen>();
        var prefab = new GameObject("CardUI", typeof(RectTransform)) { scene = default };
        prefab.SetActive(false);
        ((RectTransform)prefab.transform).sizeDelta = new Vector2(250, 400);
        deck.SetCardPrefab(prefab.AddComponent<CardUI>());
        agm.screenManager.screens[ScreenName.Deck] = deck;

        CheatManager.saveManager = agm.saveManager;
        CheatManager.allGameManagers = agm;
        return agm;
    }

    private static string Id(string name) => name.ToLowerInvariant().Replace(' ', '_');

    private static CollectableRarity Rarity(string code)
        => code[0] == 'U' ? CollectableRarity.Uncommon : code[0] == 'R' ? CollectableRarity.Rare : CollectableRarity.Common;

    private static CardData Card(AllGameData data, string name, CardType type, CollectableRarity rarity, ClassData clan, int cost)
    {
        var card = new CardData { name = name, id = Id(name), cardName = name, type = type, rarity = rarity, linkedClass = clan, cost = cost };
        data.cards.Add(card);
        return card;
    }

    private static CardUpgradeData Upgrade(AllGameData data, string id, string title, string description, string trait = null)
    {
        var upgrade = new CardUpgradeData { name = id, id = id };
        if (trait != null) upgrade.traits.Add(new CardTraitData(trait));
        I2.Loc.LocalizationManager.terms[upgrade.GetUpgradeTitleKey()] = new[] { title };
        I2.Loc.LocalizationManager.terms[upgrade.GetUpgradeDescriptionKey()] = new[] { description };
        data.upgrades.Add(upgrade);
        return upgrade;
    }

    private static void Relic(AllGameData data, string name, CollectableRarity rarity, ClassData clan, int n)
    {
        var icon = Sprite.Create(new Texture2D(64, 64) { name = Id(name) + " icon" }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        data.relics.relics.Add(new CollectableRelicData
        {
            name = name, id = Id(name), relicName = name, rarity = rarity, linkedClass = clan, icon = icon,
            description = $"<b>Allies</b> gain <color=#ffcc00>+{n}</color> attack.\nAt the start of each turn, gain {n} gold.",
        });
    }

    // The game's translations of what the plug-in looks up; the room type has none.
    private static void AddTerms()
    {
        var t = I2.Loc.LocalizationManager.terms;
        t["Compendium_Filter_CardType_Spell"] = new[] { "Spells", "法术牌" };
        t["Compendium_Filter_CardType_Monster"] = new[] { "Units", "单位牌" };
        t["Compendium_Filter_CardType_Equipment"] = new[] { "Equipment", "装备牌" };
        t["CardRarity_Common"] = new[] { "Common", "普通" };
        t["CardRarity_Uncommon"] = new[] { "Uncommon", "罕见" };
        t["CardRarity_Rare"] = new[] { "Rare", "稀有" };
        t["CardRarity_Champion"] = new[] { "Champion", "勇者" };
    }
}

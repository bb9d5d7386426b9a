// Stand-in for the card game's own types: a plain host that lets the plug-in's code run. It is
// not the game. It holds a small fixed world (GameWorld.cs), a run setup screen, and the start
// of a run with the methods the plug-in patches, doing their work on that world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public enum CardType { Spell = 0, Monster = 1, Unit = 1, Equipment = 2, TrainRoomAttachment = 3, CURSE = 4, PARASITE = 5 }

public enum CollectableRarity { Common, Uncommon, Rare, Champion }

public class RunState
{
    [Flags]
    public enum ClassType { None = 0, MainClass = 1, SubClass = 2, ClanLess = 4 }
}

public class RewardState
{
    public class Location
    {
        public Location(int distance) { Distance = distance; }
        public int Distance { get; }
    }
}

public class PregeneratedRewardID
{
    public RewardState.Location location;
}

public class ClassData : ScriptableObject
{
    internal string id, title;
    internal readonly List<CardData> champions = new List<CardData>();
    internal readonly List<CardUpgradeTreeData> trees = new List<CardUpgradeTreeData>();
    internal CardUpgradeData starterUpgrade;

    public bool IsWurmkin { get; internal set; }
    public string GetID() => id;
    public string GetTitle() => title;
    public CardData GetChampionCard(int index) => champions[index];
    public CardUpgradeTreeData GetUpgradeTree(int index) => trees[index];
    public CardUpgradeData GetStarterCardUpgrade() => starterUpgrade;
    /// <summary>Stand-in only: how many champions the clan has.</summary>
    public int ChampionCount => champions.Count;
}

public class CardData : ScriptableObject
{
    public enum CostType { Default, ConsumeRemainingEnergy }

    internal string id, cardName;
    internal CardType type;
    internal CollectableRarity rarity;
    internal int cost;
    internal CostType costType;
    internal ClassData linkedClass;
    internal GameObject art;

    public string GetID() => id;
    public string GetName() => cardName;
    public CardType GetCardType() => type;
    public CollectableRarity GetRarity() => rarity;
    public int GetCost() => cost;
    public CostType GetCostType() => costType;
    public ClassData GetLinkedClass() => linkedClass;

    /// <summary>True once AssetLoadingManager has loaded the card's art.</summary>
    public bool GetCardArtPrefabVariant(out GameObject variant)
    {
        variant = art;
        return art != null;
    }
}

public abstract class CardTraitState { }

public class CardTraitCorruptState : CardTraitState { }

public class CardTraitData
{
    private readonly string stateName;
    public CardTraitData(string traitStateName) { stateName = traitStateName; }
    public string GetTraitStateName() => stateName;
}

public interface ILocalizationEffectPower { }

public class CardEffectLocalizationContext
{
    public readonly ILocalizationEffectPower power;
    public CardEffectLocalizationContext(ILocalizationEffectPower power) { this.power = power; }
}

public class CardUpgradeData : ScriptableObject, ILocalizationEffectPower
{
    internal string id;
    internal readonly List<CardTraitData> traits = new List<CardTraitData>();

    public string GetID() => id;
    public string GetUpgradeTitleKey() => "Upgrade_" + id + "_Title";
    public string GetUpgradeDescriptionKey() => "Upgrade_" + id + "_Desc";
    public List<CardTraitData> GetTraitDataUpgrades() => traits;
}

public class CardUpgradeState
{
    private CardUpgradeData data;
    public void Setup(CardUpgradeData upgradeData, bool a, bool b) => data = upgradeData;
    /// <summary>Stand-in only: the upgrade this state applies.</summary>
    public CardUpgradeData GetUpgradeData() => data;
}

public class CardStateModifiers
{
    private readonly List<CardUpgradeState> upgrades = new List<CardUpgradeState>();
    public List<CardUpgradeState> GetCardUpgrades() => upgrades;
}

public class CardState
{
    private readonly CardData data;
    private readonly CardStateModifiers modifiers = new CardStateModifiers();
    private readonly List<string> traitStates = new List<string>();

    public CardState(CardData cardData, SaveManager saveManager, bool a, bool b) { data = cardData; }

    public CardType GetCardType() => data.GetCardType();
    public bool IsChampionCard() => data.GetRarity() == CollectableRarity.Champion;
    public CardStateModifiers GetCardStateModifiers() => modifiers;
    public bool HasTrait<T>() where T : CardTraitState => traitStates.Contains(typeof(T).Name);
    public void RefetchAssets(CardData cardData) { }
    /// <summary>The text is not laid out in this stand-in.</summary>
    public void RefreshCardBodyTextLocalization() { }

    /// <summary>Adds the upgrade, and the traits it carries, to the card.</summary>
    public void ApplyPermanentUpgrade(CardUpgradeState upgrade, SaveManager saveManager, bool a, object b)
    {
        modifiers.GetCardUpgrades().Add(upgrade);
        foreach (var t in upgrade.GetUpgradeData().GetTraitDataUpgrades())
            if (!traitStates.Contains(t.GetTraitStateName())) traitStates.Add(t.GetTraitStateName());
    }

    /// <summary>Stand-in only: the card, and the state names of its traits.</summary>
    public CardData GetCardData() => data;
    public IEnumerable<string> GetTraitStateNames() => traitStates;
}

public class CardUpgradeTreeData : ScriptableObject
{
    public class UpgradeTree
    {
        internal readonly List<CardUpgradeData> levels = new List<CardUpgradeData>();

        public CardUpgradeData GetFirstUpgrade() => levels.FirstOrDefault();

        /// <summary>True, with the step after it, when the state is a level of this path below the last.</summary>
        public bool GetNextUpgradeIfHasUpgrade(CardUpgradeState state, ref CardUpgradeData next)
        {
            int at = levels.IndexOf(state.GetUpgradeData());
            if (at < 0 || at == levels.Count - 1) return false;
            next = levels[at + 1];
            return true;
        }

        public bool UpgradeIsMaxedOut(CardUpgradeState state) => levels.Count > 0 && levels.Last() == state.GetUpgradeData();
    }

    internal readonly List<UpgradeTree> trees = new List<UpgradeTree>();

    public List<UpgradeTree> GetUpgradeTrees() => trees;

    /// <summary>The next step of each path (the first where none is owned, none where maxed), two at random.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<CardUpgradeData> GetRandomChoices(CardState championCard)
    {
        var owned = championCard.GetCardStateModifiers().GetCardUpgrades();
        var steps = new List<CardUpgradeData>();
        foreach (var tree in trees)
        {
            var mine = owned.Where(s => tree.levels.Contains(s.GetUpgradeData()))
                .OrderByDescending(s => tree.levels.IndexOf(s.GetUpgradeData())).FirstOrDefault();
            CardUpgradeData next = null;
            if (mine == null) next = tree.GetFirstUpgrade();
            else tree.GetNextUpgradeIfHasUpgrade(mine, ref next);
            if (next != null) steps.Add(next);
        }
        return steps.OrderBy(_ => GameWorld.Random.Next()).Take(2).ToList();
    }
}

public class CardPool : ScriptableObject
{
    internal readonly List<CardData> cards = new List<CardData>();
}

public static class CardPoolHelper
{
    /// <summary>The pool's cards of the clan, of the rarity when hasRarityCondition.</summary>
    public static List<CardData> GetCardsForClass(CardPool cardPool, ClassData classData, int classLevel, CollectableRarity rarity,
        Func<CardData, bool> filter, SaveManager saveManager, List<CardData> excluded, bool hasRarityCondition)
        => cardPool.cards.Where(c => c.GetLinkedClass() == classData && (!hasRarityCondition || c.GetRarity() == rarity)
            && (filter == null || filter(c)) && (excluded == null || !excluded.Contains(c))).ToList();

    /// <summary>As above, for a clan whose level does not count (null: the clanless cards).</summary>
    public static List<CardData> GetCardsForClass(CardPool cardPool, ClassData classData, CollectableRarity rarity,
        Func<CardData, bool> filter, SaveManager saveManager, List<CardData> excluded, bool hasRarityCondition, bool unlockedOnly)
        => GetCardsForClass(cardPool, classData, 0, rarity, filter, saveManager, excluded, hasRarityCondition);
}

public class CollectableRelicData : ScriptableObject
{
    internal string id, relicName, description;
    internal CollectableRarity rarity;
    internal Sprite icon;
    internal ClassData linkedClass;

    public string GetID() => id;
    public string GetName() => relicName;
    public string GetDescription() => description;
    public CollectableRarity GetRarity() => rarity;
    public Sprite GetIcon() => icon;
    public ClassData GetLinkedClass() => linkedClass;
}

public class RelicPool : ScriptableObject
{
    internal readonly List<CollectableRelicData> relics = new List<CollectableRelicData>();
    public CollectableRelicData FindRelic(string id) => relics.FirstOrDefault(r => r.GetID() == id);
}

public static class RelicPoolHelper
{
    public static List<CollectableRelicData> GetAllRelics(RelicPool pool, SaveManager saveManager, List<string> recent)
        => pool.relics.Where(r => !recent.Contains(r.GetID())).ToList();

    /// <summary>The clan's relics; the stand-in has no starting relics in its pools.</summary>
    public static List<CollectableRelicData> GetNonStartingRelicsForClass(RelicPool pool, SaveManager saveManager, ClassData classData, List<string> recent)
        => GetAllRelics(pool, saveManager, recent).Where(r => r.GetLinkedClass() == classData).ToList();

    public static List<CollectableRelicData> GetNonClassRelics(RelicPool pool, SaveManager saveManager, List<string> recent)
        => GetAllRelics(pool, saveManager, recent).Where(r => r.GetLinkedClass() == null).ToList();
}

public class CardPull : ScriptableObject
{
    private CardPool cardPool;
    private RunState.ClassType classType;
    private uint numCopies;
    private CollectableRarity cardRarity;
    private bool hasRarityCondition;

    internal CardPull(string name, CardPool pool, RunState.ClassType classType, uint copies, CollectableRarity? rarity)
    {
        this.name = name; cardPool = pool; this.classType = classType; numCopies = copies;
        cardRarity = rarity ?? CollectableRarity.Common; hasRarityCondition = rarity.HasValue;
    }

    public bool ShowcaseAtRunStart { get; internal set; } = true;

    /// <summary>Rolls one card of the run's clans by the pull's flags and rarity, and adds it numCopies times.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollectCards(List<CardData> collectedCards, SaveManager saveManager)
    {
        var cards = new List<CardData>();
        if (classType.HasFlag(RunState.ClassType.MainClass))
            cards.AddRange(CardPoolHelper.GetCardsForClass(cardPool, saveManager.GetMainClass(), 0, cardRarity, null, saveManager, null, hasRarityCondition));
        if (classType.HasFlag(RunState.ClassType.SubClass) && saveManager.GetSubClass() != null)
            cards.AddRange(CardPoolHelper.GetCardsForClass(cardPool, saveManager.GetSubClass(), 0, cardRarity, null, saveManager, null, hasRarityCondition));
        if (classType.HasFlag(RunState.ClassType.ClanLess))
            cards.AddRange(CardPoolHelper.GetCardsForClass(cardPool, null, 0, cardRarity, null, saveManager, null, hasRarityCondition));
        if (cards.Count == 0) return;
        var card = cards[GameWorld.Random.Next(cards.Count)];
        for (int i = 0; i < numCopies; i++) collectedCards.Add(card);
    }
}

public class CardSetBuilder
{
    private List<CardPull> paramCardPulls;
    internal CardSetBuilder(List<CardPull> pulls) { paramCardPulls = pulls; }
    internal List<CardPull> Pulls => paramCardPulls;
}

public class GrantableRewardData : ScriptableObject { }

public class RelicDraftRewardData : GrantableRewardData
{
    private RelicPool draftPool;
    private RunState.ClassType classType;
    private bool ignoreClassFilter = false;
    private uint draftOptionsCount;

    internal RelicDraftRewardData(string name, RelicPool pool, RunState.ClassType classType, uint options)
    {
        this.name = name; draftPool = pool; this.classType = classType; draftOptionsCount = options;
    }

    /// <summary>Rolls the draft's offer for a reward at the location and keeps it in the run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void PregenerateRelicRewards(RewardState.Location location, SaveManager saveManager)
    {
        var offer = new List<CollectableRelicData>();
        GetRelicsFromClasses(saveManager, offer, null);
        saveManager.pregenerated[location.Distance] = offer;
    }

    /// <summary>draftOptionsCount relics at random from the pool by the class filter, none owned or reserved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void GetRelicsFromClasses(SaveManager saveManager, List<CollectableRelicData> outList, PregeneratedRewardID pregenId)
    {
        var recent = new List<string>();
        var pool = new List<CollectableRelicData>();
        if (ignoreClassFilter)
            pool.AddRange(RelicPoolHelper.GetAllRelics(draftPool, saveManager, recent));
        else
        {
            if (classType.HasFlag(RunState.ClassType.MainClass))
                pool.AddRange(RelicPoolHelper.GetNonStartingRelicsForClass(draftPool, saveManager, saveManager.GetMainClass(), recent));
            if (classType.HasFlag(RunState.ClassType.SubClass))
                pool.AddRange(RelicPoolHelper.GetNonStartingRelicsForClass(draftPool, saveManager, saveManager.GetSubClass(), recent));
            if (classType.HasFlag(RunState.ClassType.ClanLess))
                pool.AddRange(RelicPoolHelper.GetNonClassRelics(draftPool, saveManager, recent));
        }
        outList.AddRange(pool.Distinct().Where(r => !saveManager.GetHasRelic(r) && !saveManager.IsRelicReserved(r.GetID()))
            .OrderBy(_ => GameWorld.Random.Next()).Take((int)draftOptionsCount));
    }
}

public class RelicEffectData
{
    private readonly CardSetBuilder cardSetBuilder;
    private readonly GrantableRewardData grantableReward;
    internal RelicEffectData(CardSetBuilder builder, GrantableRewardData reward) { cardSetBuilder = builder; grantableReward = reward; }
    public CardSetBuilder GetParamCardSetBuilder() => cardSetBuilder;
    public GrantableRewardData GetParamGrantableReward() => grantableReward;
}

public class CovenantData : ScriptableObject
{
    internal readonly List<RelicEffectData> effects = new List<RelicEffectData>();
    public List<RelicEffectData> GetEffects() => effects;
}

public class AllGameData
{
    internal readonly List<ClassData> classes = new List<ClassData>();
    internal readonly List<CardData> cards = new List<CardData>();
    internal readonly List<CardUpgradeData> upgrades = new List<CardUpgradeData>();
    internal readonly List<CovenantData> covenants = new List<CovenantData>();
    internal readonly RelicPool relics = new RelicPool { name = "AllRelics" };

    public List<CovenantData> GetAllCovenantDatas() => covenants;
    public List<ClassData> GetAllClassDatas() => classes;
    public List<CardUpgradeData> GetAllCardUpgradeData() => upgrades;
    public CardData FindCardData(string id) => cards.FirstOrDefault(c => c.GetID() == id);
    /// <summary>Stand-in only: every card and relic, for a host to list.</summary>
    public List<CardData> GetAllCardData() => cards;
    public List<CollectableRelicData> GetAllCollectableRelicData() => relics.relics;
}

public class SaveManager
{
    internal AllGameManagers managers;
    internal readonly Dictionary<int, List<CollectableRelicData>> pregenerated = new Dictionary<int, List<CollectableRelicData>>();
    private readonly List<CardState> deck = new List<CardState>();
    private ClassData mainClass, subClass;
    private int championIndex;
    private string runId = "";
    private bool inRun;

    /// <summary>Stand-in only: the relics the run owns, and the ids it has reserved.</summary>
    public readonly List<CollectableRelicData> Relics = new List<CollectableRelicData>();
    public readonly HashSet<string> ReservedRelicIds = new HashSet<string>();

    public AllGameData GetAllGameData() => managers.data;
    public ClassData GetMainClass() => mainClass;
    public ClassData GetSubClass() => subClass;
    public int GetMainChampionIndex() => championIndex;
    public string GetRunId() => runId;
    public List<CardState> GetDeckState() => deck;
    public bool IsInActiveGameplay() => inRun;
    public bool GetHasRelic(CollectableRelicData relic) => Relics.Contains(relic);
    public bool IsRelicReserved(string relicId) => ReservedRelicIds.Contains(relicId);
    /// <summary>Every clan of the stand-in's profile is at level 10.</summary>
    public int GetClassLevelInMetagame(string classId) => 10;
    public int GetMastery(CardState cardState) => 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CardState AddCardToDeck(CardData cardData)
    {
        var card = new CardState(cardData, this, false, false);
        deck.Add(card);
        return card;
    }

    /// <summary>
    /// Stand-in only: starts a run from the setup screen's choice (a side left random is rolled):
    /// a new run id, the champion card in the deck, then the start-of-run effects.
    /// </summary>
    public void StartRun()
    {
        var setup = (RunSetupScreen)managers.GetScreenManager().GetScreen(ScreenName.RunSetup);
        var clans = managers.data.classes;
        mainClass = setup.GetMainClass() ?? clans[GameWorld.Random.Next(clans.Count)];
        championIndex = setup.GetMainChampionIndex();
        subClass = setup.GetSubClass() ?? clans.Where(c => c != mainClass).ElementAt(GameWorld.Random.Next(clans.Count - 1));
        runId = Guid.NewGuid().ToString("N");
        inRun = true;
        managers.GetScreenManager().active = null;
        deck.Clear();
        pregenerated.Clear();
        AddCardToDeck(mainClass.GetChampionCard(championIndex));
        managers.relicManager.ApplyStartOfRunRelicEffects();
    }

    /// <summary>Stand-in only: the start draft's offer rolled for distance 0 (empty before a run).</summary>
    public List<CollectableRelicData> GetStartDraftOffer()
        => pregenerated.TryGetValue(0, out var offer) ? offer : new List<CollectableRelicData>();

    /// <summary>Stand-in only: ends the run, and the game goes back to the run setup screen.</summary>
    public void EndRun()
    {
        inRun = false;
        runId = "";
        mainClass = subClass = null;
        deck.Clear();
        pregenerated.Clear();
        Relics.Clear();
        ReservedRelicIds.Clear();
        managers.GetScreenManager().active = ScreenName.RunSetup;
    }
}

public class RelicManager
{
    internal SaveManager saveManager;

    /// <summary>The covenants' start effects: the showcase pulls' cards go into the deck, and the start draft is rolled for distance 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStartOfRunRelicEffects()
    {
        foreach (var effect in saveManager.GetAllGameData().GetAllCovenantDatas().SelectMany(c => c.GetEffects()))
        {
            foreach (var pull in effect.GetParamCardSetBuilder()?.Pulls ?? new List<CardPull>())
            {
                var cards = new List<CardData>();
                pull.CollectCards(cards, saveManager);
                foreach (var card in cards) saveManager.AddCardToDeck(card);
            }
            (effect.GetParamGrantableReward() as RelicDraftRewardData)?.PregenerateRelicRewards(new RewardState.Location(0), saveManager);
        }
    }
}

public static class CheatManager
{
    internal static SaveManager saveManager;
    internal static AllGameManagers allGameManagers;
}

public enum ScreenName { RunSetup, Deck }

public class GameScreen : MonoBehaviour { }

public class RunSetupScreen : GameScreen
{
    private ClassData mainClass, subClass;
    private int championIndex;

    public ClassData GetMainClass() => mainClass;
    public int GetMainChampionIndex() => championIndex;
    public ClassData GetSubClass() => subClass;

    /// <summary>Stand-in only: what the player chooses here; null leaves a side random.</summary>
    public void Choose(ClassData main, int champion, ClassData sub)
    {
        mainClass = main; championIndex = champion; subClass = sub;
    }
}

public class DeckScreen : GameScreen
{
    private CardUI cardPrefab;
    internal void SetCardPrefab(CardUI prefab) => cardPrefab = prefab;
}

public class ScreenManager
{
    internal readonly Dictionary<ScreenName, GameScreen> screens = new Dictionary<ScreenName, GameScreen>();
    internal ScreenName? active = ScreenName.RunSetup;

    public GameScreen GetScreen(ScreenName screen) => screens.TryGetValue(screen, out var s) ? s : null;
    public bool GetScreenActive(ScreenName screen) => active == screen;
}

public class AllGameManagers
{
    internal AllGameData data;
    internal ScreenManager screenManager;
    internal SaveManager saveManager;
    internal RelicManager relicManager;

    public ScreenManager GetScreenManager() => screenManager;
    public SaveManager GetSaveManager() => saveManager;
}

public enum TooltipSide { Left, Right }

public class CardTooltipContainer
{
    public enum LoreTooltipSetting { Default }
}

public class CardUI : MonoBehaviour
{
    public enum CardUIState { Compendium }

    /// <summary>Stand-in only: what the card UI shows.</summary>
    public CardState ShownState { get; private set; }
    public bool Focused { get; private set; }
    public TooltipSide Side { get; private set; } = TooltipSide.Right;

    public void SetCardVisibleAndInteractable(bool visible, object a) { }
    public void SetUIState(CardUIState state) { }

    public void ApplyStateToUI(CardState cardState, object a, object b, object c, object d, SaveManager saveManager, int mastery,
        bool e, bool f, object g, object h, object i) => ShownState = cardState;

    public void SetTooltipSide(TooltipSide side) => Side = side;
    public void SetFocus(CardState cardState, bool focused, CardTooltipContainer.LoreTooltipSetting lore, bool a, object b) => Focused = focused;
    public void ResetFocus() => Focused = false;
}

public class AssetLoadingManager
{
    private static readonly AssetLoadingManager inst = new AssetLoadingManager();
    public static AssetLoadingManager GetInst() => inst;

    /// <summary>Loads the cards' art; after it, GetCardArtPrefabVariant answers true.</summary>
    public void LoadCardsForCompendium(List<CardData> cards, object a, object b)
    {
        foreach (var c in cards.Where(c => c.art == null))
        {
            c.art = new GameObject(c.name + " art") { scene = default };
            c.art.SetActive(false);
        }
    }
}

public static class LocalizationExtensions
{
    /// <summary>The term in the game's language, else in English; a key with no term stays as it is.</summary>
    public static string Localize(this string key)
        => I2.Loc.LocalizationManager.terms.TryGetValue(key, out var t)
            ? (I2.Loc.LocalizationManager.CurrentLanguage.StartsWith("Chinese") && t.Length > 1 ? t[1] : t[0])
            : key;

    public static string Localize(this string key, CardEffectLocalizationContext context) => key.Localize();

    public static bool HasTranslation(this string key) => I2.Loc.LocalizationManager.terms.ContainsKey(key);
}

namespace I2.Loc
{
    public static class LocalizationManager
    {
        private static string mCurrentLanguage = "English";
        // Each term's English text, then its Chinese one where it has one.
        internal static readonly Dictionary<string, string[]> terms = new Dictionary<string, string[]>();

        public static string CurrentLanguage { get => mCurrentLanguage; set => mCurrentLanguage = value; }
    }
}

namespace ShinyShoe
{
    public static class CoreInput
    {
        public static LayerMask currentGuiLayers = 1 << 5;
    }
}

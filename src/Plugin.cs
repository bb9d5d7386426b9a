/*
 * Shows a full-screen start picker over the run setup screen. A hidden runner object that survives
 * scene loads forwards Unity's Update to Tick and OnGUI to DrawGUI. Tick first runs any action
 * that a GUI click queued in pending. It then handles the toggle key, builds the game's own card
 * widgets a few per frame, and every 0.3 s rereads the screen's clan and champion choice into ctx
 * and slots. DrawGUI scales everything by one factor, keeps a uGUI overlay canvas in step with the
 * view and draws the IMGUI side nav and option grids. The card rectangles it computes feed
 * PlaceCard, which positions the CardUI objects; picks are read and written through Picks under
 * each slot's ctx.ScopeKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MT2StartPicker
{
    // 开局选项定制: 在选氏族界面给开局的卡牌 / 勇者升级 / 单位 / 神器指定内容, 其余随机.
    // The "Start picker": on the run setup screen, pin what the run starts with - clan
    // cards, champion upgrades, unit, artifacts - the rest stay random.
    [BepInPlugin("telvano.mt2.startpicker", "MT2 Start Picker", "1.1.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and null before it; static so code without a Plugin reference can log.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private ConfigEntry<KeyboardShortcut> toggleKey;
        private ConfigEntry<float> uiScale;

        private bool show = false;
        private Context ctx;      // 每 0.3 秒按游戏状态刷新 / refreshed every 0.3 s
        private int section = 0;  // 左侧当前项 / currently selected item on the left
        private ClassData ctxMain; // 主氏族, 用来取勇者卡 / main clan, source of the champion card
        /// <summary>
        /// Holds one action only: a second click queued in the same frame replaces the first.
        /// </summary>
        private Action pending;    // 留到下一次 Update 执行 / runs on the next Update
        /// <summary>
        /// Unscaled time at which Tick next calls RefreshContext.
        /// </summary>
        private float nextCtxCheck;

        /// <summary>
        /// BuildStyles is called from DrawGUI rather than Awake because GUI.skin can only be read
        /// inside OnGUI; this flag makes it run once.
        /// </summary>
        private bool stylesReady;
        private GUIStyle sTitle, sLabel, sSmall, sHeader, sButton, sBig, sSide, sSideOn, sTile;
        private GUIStyle sFrameSel, sFrameHover, sBadge, sCardName, sTip, sTipName, sBar, sBox, sPathName;
        /// <summary>
        /// Rect of the Start picker button in scaled GUI units, recomputed on each DrawGUI;
        /// SyncCanvas copies it to btnBlock.
        /// </summary>
        private Rect btnRect;

        private const float TopH = 58f;   // 顶栏高度 / title bar height
        private const float SideW = 320f; // 左侧导航宽度 / side-nav width
        private const float Pad = 10f;    // 间距 / padding
        private const float Gap = 14f;    // 行距 / row gap

        // ---------------- 卡片渲染 / card rendering ----------------

        private GameObject canvasGo;
        /// <summary>
        /// Children of canvasGo, created once by SyncCanvas: the backdrop, the parent of the card
        /// widgets and the blocker under the button.
        /// </summary>
        private RectTransform dim, cardRoot, btnBlock;
        /// <summary>
        /// Cached by GetCardPrefab once found, and instantiated for every card.
        /// </summary>
        private CardUI cardPrefab;
        /// <summary>
        /// Holds ctx.Key + "|" + section. DestroyCards sets it to null, so the next UpdateCards
        /// rebuilds and also preloads art.
        /// </summary>
        private string cardsSig; // 右侧卡片布局签名 / currently laid-out card signature
        /// <summary>
        /// Parallel to the current slot's options: entry i belongs to option i. A null CardData
        /// means that option has no card.
        /// </summary>
        private List<CardData> cardDatas;
        /// <summary>
        /// Same indexing as cardDatas; a null entry means the state is not built yet, because its
        /// art is not ready or building failed.
        /// </summary>
        private List<CardState> cardStates;
        private Vector2 cardNative = new Vector2(255, 450); // 游戏里卡牌的原生宽高 / native card size
        /// <summary>
        /// Built card widgets keyed by option index; DrawCards draws a loading tile for any index
        /// missing here.
        /// </summary>
        private readonly Dictionary<int, CardUI> cardUIs = new Dictionary<int, CardUI>();
        /// <summary>
        /// Realtime of the last art request per card, so UpdateCards asks again only after 3 s
        /// without the art arriving.
        /// </summary>
        private readonly Dictionary<CardData, float> artRequested = new Dictionary<CardData, float>();
        /// <summary>
        /// Written by DrawCards during OnGUI in scaled GUI units, read by PlaceCard from Update and
        /// OnGUI.
        /// </summary>
        private Rect[] cardRects = new Rect[0];
        private TooltipSide[] cardSides = new TooltipSide[0];
        /// <summary>
        /// localScale that maps the native card size to the drawn card height; recomputed by
        /// DrawCards.
        /// </summary>
        private float cardK = 0.5f;
        /// <summary>
        /// hoverCard is the card under the mouse on the last repaint; focusedCard is the card that
        /// currently has SetFocus applied, or -1.
        /// </summary>
        private int hoverCard = -1, focusedCard = -1;
        /// <summary>
        /// When 0 or more, UpdateFocus uses this index instead of hoverCard.
        /// </summary>
        internal int forceHoverCard = -1;
        private Option hoverOption;           // 神器网格里鼠标所在的神器 / artifact under the cursor
        internal Option forceHover;           // 演示用: 强制预览某张神器卡的详情 / demo: preview an artifact's detail
        private Vector2 artScroll;
        private readonly RichTextImage richText = new RichTextImage();

        private static readonly BindingFlags AnyStatic = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Static fields read by reflection; a field that is not found stays null, and SM or AGM
        /// then return null.
        /// </summary>
        private static readonly FieldInfo SaveManagerField = typeof(CheatManager).GetField("saveManager", AnyStatic);
        private static readonly FieldInfo AllGameManagersField = typeof(CheatManager).GetField("allGameManagers", AnyStatic);
        /// <summary>
        /// Private static field of I2's LocalizationManager, read by IsZh as a string.
        /// </summary>
        private static readonly FieldInfo I2Lang = typeof(I2.Loc.LocalizationManager).GetField("mCurrentLanguage", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Read on every access instead of cached; null when the field is missing or not set.
        /// </summary>
        internal static SaveManager SM
        {
            get { return SaveManagerField?.GetValue(null) as SaveManager; }
        }

        internal static AllGameManagers AGM
        {
            get { return AllGameManagersField?.GetValue(null) as AllGameManagers; }
        }

        /// <summary>
        /// Binds config, loads stored picks and infuse settings, applies the Harmony patches and
        /// creates the runner that carries the Unity callbacks.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            toggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.F4),
                "在选氏族界面打开/关闭开局定制 / Opens the start picker on the run setup screen");
            // Any value that is not above 0 makes Scale derive the factor from the screen height.
            uiScale = Config.Bind("General", "UIScale", 0f, "界面缩放，0 = 自动 / UI scale, 0 = automatic");
            Picks.Load(Path.Combine(Paths.ConfigPath, "MT2StartPicker.picks.txt"));
            Infuse.Init(Config, Path.Combine(Paths.ConfigPath, "MT2StartPicker.infused_runs.txt"));
            // Applies every Harmony patch class found in this assembly.
            new Harmony("telvano.mt2.startpicker").PatchAll(Assembly.GetExecutingAssembly());
            GameObject runner = new GameObject("MT2StartPicker_Runner");
            DontDestroyOnLoad(runner);
            // Keeps the runner out of the hierarchy view and out of scene saving.
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<Runner>().owner = this;
            Logger.LogInfo("MT2 Start Picker loaded. Press " + toggleKey.Value + " on the run setup screen.");
        }

        /// <summary>
        /// The game's language wins when it can be read and is not empty, for example "Chinese..."
        /// gives true and any other name gives false; otherwise the OS UI culture decides, so
        /// "zh-CN" gives true.
        /// </summary>
        internal static bool IsZh
        {
            get
            {
                string lang = null;
                try
                {
                    // Reflection errors fall through to the culture check.
                    lang = I2Lang?.GetValue(null) as string;
                }
                catch
                {
                }
                if (!string.IsNullOrEmpty(lang))
                {
                    return lang.StartsWith("Chinese", StringComparison.OrdinalIgnoreCase);
                }
                return CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Evaluated on every call, so a language switch shows at the next draw.
        /// </summary>
        internal static string T(string zh, string en)
        {
            return IsZh ? zh : en;
        }

        /// <summary>
        /// True only when a save manager exists, the run setup screen is active and no run is in
        /// progress. Any exception, such as AGM being null, counts as false.
        /// </summary>
        private bool OnRunSetup()
        {
            try
            {
                return SM != null
                    && AGM.GetScreenManager().GetScreenActive(ScreenName.RunSetup)
                    && !SM.IsInActiveGameplay();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Called by Runner.Update once per frame; the order of steps below is the per-frame
        /// sequence.
        /// </summary>
        private void Tick()
        {
            if (pending != null)
            {
                // pending is cleared before the action runs, so an action that queues another
                // keeps it for the next frame.
                Action run = pending;
                pending = null;
                run();
            }
            // Leaving the setup screen closes the view and destroys the card widgets, so reopening
            // rebuilds them.
            if (!OnRunSetup())
            {
                if (show)
                {
                    CloseView();
                }
                return;
            }
            // The toggle key both opens and closes; closing also destroys the cards.
            if (toggleKey.Value.IsDown())
            {
                if (show)
                {
                    CloseView();
                }
                else
                {
                    show = true;
                }
            }
            // Card building and rich-text work run every frame, while the screen read below is
            // throttled.
            UpdateCards();
            richText.Update();
            if (Time.unscaledTime >= nextCtxCheck)
            {
                nextCtxCheck = Time.unscaledTime + 0.3f;
                // Passing false skips the rebuild unless the screen's choice changed.
                RefreshContext(false);
            }
        }

        // 读选氏族界面上现在的选择, 变了就重建选项 / reads the setup screen's choice and rebuilds the slots when it changed
        private void RefreshContext(bool force)
        {
            try
            {
                // Without a RunSetupScreen nothing changes, and the last context and slots stay.
                RunSetupScreen screen = AGM.GetScreenManager().GetScreen(ScreenName.RunSetup) as RunSetupScreen;
                if (screen == null)
                {
                    return;
                }
                // A side left random is null, and Context turns its id into Any.
                ClassData main = screen.GetMainClass();
                ClassData sub = screen.GetSubClass();
                int champion = screen.GetMainChampionIndex();
                Context next = new Context(main?.GetID(), champion, sub?.GetID());
                // An unchanged Key returns early; force rebuilds anyway.
                if (!force && next.Key == ctx.Key)
                {
                    return;
                }
                // Built before anything is set, so a failure leaves the panel as it was.
                List<Slot> built = Picks.BuildSlots(SM, main, champion, sub);
                // Title reads "Main · Champion  +  Sub". A random main side shows "Random" with no
                // champion part, and a random sub side shows "Random".
                string random = T("随机", "Random");
                string champ = main == null ? "" : " · " + Text.Clean(Text.Safe(() => main.GetChampionCard(champion).GetName()));
                string title = (main == null ? random : Text.Clean(Text.Safe(main.GetTitle))) + champ
                    + "  +  " + (sub == null ? random : Text.Clean(Text.Safe(sub.GetTitle)));
                // Everything is assigned together after the fallible work, so the panel never
                // mixes an old context with new slots.
                ctx = next;
                ctxMain = main;
                slots = built;
                // Keeps the selected block valid when the slot count shrinks: 3 slots with section
                // 5 gives 2, and 0 slots gives 0.
                section = Mathf.Clamp(section, 0, Mathf.Max(0, slots.Count - 1));
                ctxTitle = title;
            }
            catch (Exception e)
            {
                Logger.LogWarning("setup screen: " + e.Message);
            }
        }

        /// <summary>
        /// Stored picks padded with "" and cut to s.picks. With picks 2, stored ["a"] gives ["a",
        /// ""] and stored ["a", "b", "c"] gives ["a", "b"].
        /// </summary>
        private List<string> Current(Slot s)
        {
            List<string> list = Picks.For(ctx.ScopeKey(s.scope), s.key).ToList();
            while (list.Count < s.picks)
            {
                list.Add("");
            }
            return list.Take(s.picks).ToList();
        }

        /// <summary>
        /// Stores id at position index, which must be below s.picks. Any other position holding the
        /// same id is cleared first, so an id is never picked twice: ["a", "b"] with SetPick(1,
        /// "a") becomes ["", "a"]. Null is stored as "".
        /// </summary>
        internal void SetPick(Slot s, int index, string id)
        {
            List<string> list = Current(s);
            if (!string.IsNullOrEmpty(id))
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (i != index && list[i] == id)
                    {
                        list[i] = "";
                    }
                }
            }
            list[index] = id ?? "";
            Picks.Set(ctx.ScopeKey(s.scope), s.key, list);
        }

        /// <summary>
        /// True when infusing is on or any shown slot has a non-empty pick; drives the dot on the
        /// Start picker button.
        /// </summary>
        internal bool HasAnyPick()
        {
            return Infuse.Option.Value || slots.Any(s => Current(s).Any(x => x.Length > 0));
        }

        /// <summary>
        /// Writes an empty list only for the scopes of the slots shown now, and switches infusing
        /// off.
        /// </summary>
        internal void ClearAll()
        {
            foreach (Slot slot in slots)
            {
                Picks.Set(ctx.ScopeKey(slot.scope), slot.key, new List<string>());
            }
            Infuse.Option.Value = false;
        }

        /// <summary>
        /// A stored id that is not among the slot's options, such as one kept for other clans,
        /// yields the not-available text.
        /// </summary>
        private string NameOf(Slot s, string id)
        {
            return s.options.FirstOrDefault(o => o.id == id)?.name
                ?? T("（这些氏族用不了）", "(not available for these clans)");
        }

        /// <summary>
        /// With uiScale at 0 or below, the factor is screen height / 1080, clamped. For example,
        /// 1440 gives 1.33, 720 gives 0.67 raised to 0.75, and 4320 gives 4 cut to 2.5.
        /// </summary>
        private float Scale()
        {
            if (!(uiScale.Value > 0f))
            {
                return Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.5f);
            }
            return uiScale.Value;
        }

        /// <summary>
        /// 1x1 solid texture for style backgrounds, kept out of scene saving and asset unloading.
        /// </summary>
        private static Texture2D Tex(Color c)
        {
            Texture2D tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        /// <summary>
        /// 16x16 texture with a coloured edge border pixels wide and a clear middle. With border 5,
        /// x below 5 or 11 and up is coloured. Styles pair it with the same RectOffset, so
        /// stretching keeps the edge width.
        /// </summary>
        private static Texture2D FrameTex(Color c, int border)
        {
            Texture2D tex = new Texture2D(16, 16);
            tex.hideFlags = HideFlags.HideAndDontSave;
            for (int x = 0; x < 16; x++)
            {
                for (int y = 0; y < 16; y++)
                {
                    bool edge = x < border || y < border || x >= 16 - border || y >= 16 - border;
                    tex.SetPixel(x, y, edge ? c : Color.clear);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Runs once. If font creation fails, uiFont stays null and the styles use the skin's
        /// default font.
        /// </summary>
        private void BuildStyles()
        {
            if (stylesReady)
            {
                return;
            }
            Font uiFont = null;
            try
            {
                // Asks the OS for the first available font in the list, at size 16.
                uiFont = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "Arial" }, 16);
            }
            catch
            {
            }
            Color gold = new Color(1f, 0.8f, 0.45f);
            sLabel = new GUIStyle(GUI.skin.label) { font = uiFont, fontSize = 15, richText = true, wordWrap = true };
            sSmall = new GUIStyle(sLabel) { fontSize = 13 };
            sSmall.normal.textColor = new Color(0.72f, 0.72f, 0.78f);
            sHeader = new GUIStyle(sLabel) { fontSize = 16, fontStyle = FontStyle.Bold };
            sHeader.normal.textColor = gold;
            sTitle = new GUIStyle(sHeader) { fontSize = 22, wordWrap = false };
            sPathName = new GUIStyle(sHeader) { fontSize = 17, alignment = TextAnchor.UpperCenter };
            sButton = new GUIStyle(GUI.skin.button) { font = uiFont, fontSize = 15 };
            sBig = new GUIStyle(sButton) { fontSize = 18, fontStyle = FontStyle.Bold };
            // Hover gets the same background and colour so the button doesn't change under the
            // mouse.
            sBig.normal.background = sBig.hover.background = Tex(new Color(0.55f, 0.35f, 0.12f, 1f));
            sBig.normal.textColor = sBig.hover.textColor = Color.white;
            sSide = new GUIStyle(GUI.skin.button)
            {
                font = uiFont,
                fontSize = 14,
                alignment = TextAnchor.UpperLeft,
                richText = true,
                wordWrap = true,
                padding = new RectOffset(10, 10, 8, 8)
            };
            sSide.normal.background = Tex(new Color(1f, 1f, 1f, 0.06f));
            sSide.hover.background = Tex(new Color(1f, 1f, 1f, 0.12f));
            sSideOn = new GUIStyle(sSide);
            sSideOn.normal.background = sSideOn.hover.background = Tex(new Color(0.55f, 0.35f, 0.12f, 0.9f));
            sSideOn.normal.textColor = sSideOn.hover.textColor = Color.white;
            sTile = new GUIStyle(GUI.skin.box);
            sTile.normal.background = Tex(new Color(1f, 1f, 1f, 0.06f));
            sFrameSel = new GUIStyle { border = new RectOffset(5, 5, 5, 5) };
            sFrameSel.normal.background = FrameTex(gold, 5);
            sFrameHover = new GUIStyle { border = new RectOffset(3, 3, 3, 3) };
            sFrameHover.normal.background = FrameTex(new Color(1f, 1f, 1f, 0.7f), 3);
            sBadge = new GUIStyle(sLabel) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            sBadge.normal.background = Tex(new Color(0.55f, 0.35f, 0.12f, 1f));
            sBadge.normal.textColor = Color.white;
            sCardName = new GUIStyle(sLabel) { fontSize = 14, alignment = TextAnchor.UpperCenter };
            sTip = new GUIStyle(GUI.skin.box) { padding = new RectOffset(14, 14, 12, 12) };
            sTip.normal.background = Tex(new Color(0.06f, 0.06f, 0.09f, 0.98f));
            sTipName = new GUIStyle(sHeader) { fontSize = 19 };
            sBar = new GUIStyle(GUI.skin.box);
            sBar.normal.background = Tex(new Color(0.09f, 0.09f, 0.13f, 1f));
            sBox = new GUIStyle(GUI.skin.box);
            sBox.normal.background = Tex(new Color(1f, 1f, 1f, 0.04f));
            stylesReady = true;
        }

        /// <summary>
        /// Null when section is out of range, which includes having no slots.
        /// </summary>
        private Slot CurrentSlot
        {
            get
            {
                if (section < 0 || section >= slots.Count)
                {
                    return null;
                }
                return slots[section];
            }
        }

        /// <summary>
        /// A picked id is cleared in place; otherwise the id takes the first empty position. With
        /// every position taken, the first position is dropped: picks 2, ["a", "b"], toggling "c"
        /// gives ["b", "c"].
        /// </summary>
        private void TogglePick(Slot sl, string id)
        {
            List<string> list = Current(sl);
            int at = list.IndexOf(id);
            if (at >= 0)
            {
                list[at] = "";
            }
            else
            {
                int free = list.IndexOf("");
                if (free >= 0)
                {
                    list[free] = id;
                }
                else
                {
                    // 都选满了: 顶掉最早的一个 / all taken: the oldest pick makes room
                    list.RemoveAt(0);
                    list.Add(id);
                }
            }
            Picks.Set(ctx.ScopeKey(sl.scope), sl.key, list);
        }

        private void CloseView()
        {
            show = false;
            DestroyCards();
        }

        /// <summary>
        /// Destroys the widgets and drops all card data. The null cardsSig makes the next
        /// UpdateCards rebuild everything.
        /// </summary>
        private void DestroyCards()
        {
            foreach (CardUI ui in cardUIs.Values)
            {
                if (ui != null)
                {
                    Destroy(ui.gameObject);
                }
            }
            cardUIs.Clear();
            focusedCard = hoverCard = -1;
            cardDatas = null;
            cardStates = null;
            cardsSig = null;
        }

        /// <summary>
        /// Tries DeckScreen's private cardPrefab field first, then any loaded CardUI whose scene is
        /// invalid, which is an asset rather than a scene object. A null result is not cached, so
        /// the search runs again on the next call.
        /// </summary>
        private CardUI GetCardPrefab()
        {
            if (cardPrefab != null)
            {
                return cardPrefab;
            }
            try
            {
                DeckScreen deck = AGM.GetScreenManager().GetScreen(ScreenName.Deck) as DeckScreen;
                if (deck != null)
                {
                    cardPrefab = typeof(DeckScreen)
                        .GetField("cardPrefab", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?.GetValue(deck) as CardUI;
                }
            }
            catch
            {
            }
            if (cardPrefab == null)
            {
                cardPrefab = Resources.FindObjectsOfTypeAll<CardUI>()
                    .FirstOrDefault(c => !c.gameObject.scene.IsValid());
            }
            return cardPrefab;
        }

        /// <summary>
        /// Polls whether the card's art prefab variant is loaded; any exception counts as not
        /// ready.
        /// </summary>
        private static bool ArtReady(CardData cd)
        {
            try
            {
                GameObject variant;
                return cd.GetCardArtPrefabVariant(out variant);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the card data when context or section change, requests missing art, updates
        /// focus and instantiates cards whose art is ready.
        /// </summary>
        private void UpdateCards()
        {
            if (!show)
            {
                return;
            }
            Slot slot = CurrentSlot;
            string sig = ctx.Key + "|" + section;
            if (sig != cardsSig)
            {
                // Art is preloaded only when the context changed or after DestroyCards, not when
                // switching sections: "K|2" to "K|3" skips it.
                if (cardsSig == null || !cardsSig.StartsWith(ctx.Key + "|"))
                {
                    PreloadAllArt();
                }
                DestroyCards();
                cardsSig = sig;
                // Artifact slots are drawn by IMGUI alone and get no card data, so the return
                // below ends the method for them.
                if (slot != null && slot.kind != SlotKind.Artifact)
                {
                    BuildCardStates(slot);
                }
            }
            if (cardStates == null || cardDatas == null)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            // Distinct matters because upgrade slots give every option the same champion card.
            // Only cards without art that weren't requested in the last 3 s are asked for.
            List<CardData> missing = cardDatas.Where(cd =>
            {
                float requestedAt;
                return cd != null && !ArtReady(cd)
                    && (!artRequested.TryGetValue(cd, out requestedAt) || now - requestedAt > 3f);
            }).Distinct().ToList();
            if (missing.Count > 0)
            {
                foreach (CardData cd in missing)
                {
                    artRequested[cd] = Time.realtimeSinceStartup;
                }
                RequestArt(missing);
            }
            UpdateFocus();
            CardUI prefab = GetCardPrefab();
            if (prefab == null)
            {
                return;
            }
            // 每帧最多建 6 张 / at most six cards are built per frame
            int budget = 6;
            for (int i = 0; i < cardStates.Count && budget > 0; i++)
            {
                if (cardUIs.ContainsKey(i) || cardDatas[i] == null || !ArtReady(cardDatas[i]))
                {
                    continue;
                }
                // States are built lazily once art is ready. A null result leaves the entry null,
                // so building is tried again on later frames.
                if (cardStates[i] == null)
                {
                    cardStates[i] = MakeCardState(slot, slot.options[i], cardDatas[i]);
                }
                if (cardStates[i] == null)
                {
                    continue;
                }
                CardUI ui = Instantiate(prefab, cardRoot, false);
                ui.name = "StartPickerCard" + i;
                ui.gameObject.SetActive(true);
                RectTransform rt = (RectTransform)ui.transform;
                // Takes the real card size from the prefab when it looks plausible; DrawCards uses
                // it for aspect and scale. Until then the default 255x450 applies.
                if (rt.rect.width > 10f && rt.rect.height > 10f)
                {
                    cardNative = rt.rect.size;
                }
                try
                {
                    // A rendering failure is logged, but the widget is still kept and placed, so
                    // it is not built again.
                    ui.SetCardVisibleAndInteractable(true, null);
                    ui.SetUIState(CardUI.CardUIState.Compendium);
                    ui.ApplyStateToUI(cardStates[i], null, null, null, null, SM, SM.GetMastery(cardStates[i]), true, false, null, null, null);
                }
                catch (Exception e)
                {
                    Logger.LogWarning("render card failed: " + e.Message);
                }
                cardUIs[i] = ui;
                PlaceCard(i, ui);
                budget--;
            }
        }

        /// <summary>
        /// Starts loading through the game's asset manager with no callbacks. UpdateCards and
        /// ArtReady poll for the result.
        /// </summary>
        private void RequestArt(List<CardData> cards)
        {
            try
            {
                AssetLoadingManager.GetInst()?.LoadCardsForCompendium(cards, null, null);
            }
            catch (Exception e)
            {
                Logger.LogWarning("card art load failed: " + e.Message);
            }
        }

        /// <summary>
        /// Requests art for every Card slot's options plus the champion card, dropping nulls, ready
        /// cards and duplicates. It stamps artRequested so UpdateCards waits 3 s before asking
        /// again.
        /// </summary>
        private void PreloadAllArt()
        {
            List<CardData> cards = new List<CardData>();
            foreach (Slot slot in slots)
            {
                if (slot.kind == SlotKind.Card)
                {
                    cards.AddRange(slot.options.Select(o => o.data as CardData));
                }
            }
            CardData champion = null;
            try
            {
                // Any exception leaves champion null, and the champion card is then left out.
                champion = ctxMain?.GetChampionCard(ctx.champion);
            }
            catch
            {
            }
            if (champion != null)
            {
                cards.Add(champion);
            }
            cards = cards.Where(c => c != null && !ArtReady(c)).Distinct().ToList();
            if (cards.Count == 0)
            {
                return;
            }
            foreach (CardData cd in cards)
            {
                artRequested[cd] = Time.realtimeSinceStartup;
            }
            RequestArt(cards);
        }

        /// <summary>
        /// Moves focus to forceHoverCard or else hoverCard. The old card is reset and placed back
        /// at normal scale. The new one gets its tooltip side, is moved last among siblings so it
        /// draws on top, and is placed 6% larger.
        /// </summary>
        private void UpdateFocus()
        {
            int want = forceHoverCard >= 0 ? forceHoverCard : hoverCard;
            if (want == focusedCard)
            {
                return;
            }
            CardUI old;
            if (focusedCard >= 0 && cardUIs.TryGetValue(focusedCard, out old) && old != null)
            {
                try
                {
                    old.ResetFocus();
                }
                catch
                {
                }
                PlaceCard(focusedCard, old);
            }
            focusedCard = -1;
            CardUI ui;
            // A card that is not built yet leaves focusedCard at -1. The next call differs from it
            // and tries again.
            if (want < 0 || !cardUIs.TryGetValue(want, out ui) || ui == null || cardStates == null || cardStates[want] == null)
            {
                return;
            }
            focusedCard = want;
            try
            {
                if (want < cardSides.Length)
                {
                    ui.SetTooltipSide(cardSides[want]);
                }
                ui.transform.SetAsLastSibling();
                ui.SetFocus(cardStates[want], true, CardTooltipContainer.LoreTooltipSetting.Default, false, null);
            }
            catch (Exception e)
            {
                Logger.LogWarning("card tooltip failed: " + e.Message);
            }
            PlaceCard(want, ui);
        }

        /// <summary>
        /// One entry per option: Card slots use the option's CardData, any other kind uses the main
        /// clan's champion card. A failure adds null, and all states start as null.
        /// </summary>
        private void BuildCardStates(Slot sl)
        {
            cardDatas = new List<CardData>();
            cardStates = new List<CardState>();
            foreach (Option o in sl.options)
            {
                CardData cd = null;
                try
                {
                    cd = sl.kind == SlotKind.Card ? (CardData)o.data : ctxMain?.GetChampionCard(ctx.champion);
                }
                catch
                {
                }
                cardDatas.Add(cd);
                cardStates.Add(null);
            }
        }

        /// <summary>
        /// A new state from the card data; upgrade slots also get the path's first upgrade applied.
        /// Returns null on any exception, which is logged.
        /// </summary>
        private CardState MakeCardState(Slot sl, Option o, CardData cd)
        {
            try
            {
                SaveManager saveManager = SM;
                CardState state = new CardState(cd, saveManager, true, false);
                state.RefetchAssets(cd);
                if (sl.kind == SlotKind.Upgrade)
                {
                    // 勇者卡显示这条路线第一级之后的样子 / the champion after the path's first upgrade
                    CardUpgradeTreeData.UpgradeTree tree = o.data as CardUpgradeTreeData.UpgradeTree;
                    if (tree != null && tree.GetFirstUpgrade() != null)
                    {
                        CardUpgradeState upgrade = new CardUpgradeState();
                        upgrade.Setup(tree.GetFirstUpgrade(), false, false);
                        state.ApplyPermanentUpgrade(upgrade, saveManager, true, null);
                    }
                }
                state.RefreshCardBodyTextLocalization();
                return state;
            }
            catch (Exception e)
            {
                Logger.LogWarning("card state for " + o.name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The card's rect is in scaled GUI units with y growing down. The canvas scaleFactor is
        /// the same scale, so only y is negated: a rect centred at (500, 300) gives
        /// anchoredPosition (500, -300).
        /// </summary>
        private void PlaceCard(int i, CardUI ui)
        {
            if (i >= cardRects.Length)
            {
                return;
            }
            Rect rect = cardRects[i];
            RectTransform rt = (RectTransform)ui.transform;
            Vector2 topLeft = new Vector2(0f, 1f);
            rt.anchorMax = topLeft;
            rt.anchorMin = topLeft;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(rect.center.x, -rect.center.y);
            // The focused card is drawn 6% larger.
            float k = i == focusedCard ? cardK * 1.06f : cardK;
            rt.localScale = new Vector3(k, k, 1f);
        }

        /// <summary>
        /// The object is created with a RectTransform plus the given components and parented to the
        /// canvas without keeping world position.
        /// </summary>
        private RectTransform NewChild(string name, params Type[] comps)
        {
            GameObject go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(comps).ToArray());
            go.transform.SetParent(canvasGo.transform, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Builds the overlay canvas once, then every frame sets its scale, moves it to the game's
        /// input layer and shows or hides its parts.
        /// </summary>
        private void SyncCanvas(float s, bool onSetup)
        {
            if (canvasGo == null)
            {
                canvasGo = new GameObject("MT2StartPicker_Canvas");
                DontDestroyOnLoad(canvasGo);
                Canvas canvas = canvasGo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order puts this overlay above overlay canvases with lower order.
                canvas.sortingOrder = 31990;
                canvasGo.AddComponent<GraphicRaycaster>();

                // 整屏底色, 挡住游戏本身的点击 / full-screen backdrop that takes the game's clicks
                dim = NewChild("Backdrop", typeof(Image));
                dim.anchorMin = Vector2.zero;
                dim.anchorMax = Vector2.one;
                dim.offsetMin = dim.offsetMax = Vector2.zero;
                Image dimImage = dim.GetComponent<Image>();
                dimImage.color = new Color(0.035f, 0.035f, 0.055f, 1f);
                dimImage.raycastTarget = true;

                cardRoot = NewChild("Cards", typeof(CanvasGroup));
                cardRoot.anchorMin = Vector2.zero;
                cardRoot.anchorMax = Vector2.one;
                cardRoot.offsetMin = cardRoot.offsetMax = Vector2.zero;
                CanvasGroup group = cardRoot.GetComponent<CanvasGroup>();
                // Card widgets are display only: clicks are taken by the invisible IMGUI buttons
                // drawn over their frames.
                group.interactable = false;
                group.blocksRaycasts = false;

                // 开局定制按钮下面的透明挡板 / invisible blocker under the IMGUI button
                btnBlock = NewChild("ButtonBlocker", typeof(Image));
                Vector2 topLeft = new Vector2(0f, 1f);
                btnBlock.pivot = topLeft;
                btnBlock.anchorMin = btnBlock.anchorMax = topLeft;
                Image blockImage = btnBlock.GetComponent<Image>();
                blockImage.color = new Color(0f, 0f, 0f, 0.004f);
                blockImage.raycastTarget = true;
            }
            canvasGo.GetComponent<Canvas>().scaleFactor = s;
            // All children are moved as well, because only the root is checked.
            int layer = GuiLayer();
            if (canvasGo.layer != layer)
            {
                foreach (Transform t in canvasGo.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.layer = layer;
                }
            }
            // The backdrop shows only with the view open, and the card layer also needs a selected
            // slot that isn't an artifact slot. The blocker shows only while the closed-view
            // button is visible.
            bool open = onSetup && show;
            dim.gameObject.SetActive(open);
            cardRoot.gameObject.SetActive(open && CurrentSlot != null && CurrentSlot.kind != SlotKind.Artifact);
            btnBlock.gameObject.SetActive(onSetup && !show);
            // The pivot is top-left, so the position is the button's corner with y negated.
            btnBlock.anchoredPosition = new Vector2(btnRect.x, -btnRect.y);
            btnBlock.sizeDelta = new Vector2(btnRect.width, btnRect.height);
        }

        // 游戏当前接收输入的 GUI 层, 优先 "UI" / the GUI layer the game takes input on, "UI" first
        private static int GuiLayer()
        {
            int mask = 0;
            try
            {
                mask = ShinyShoe.CoreInput.currentGuiLayers.value;
            }
            catch
            {
            }
            int ui = LayerMask.NameToLayer("UI");
            if (ui >= 0 && (mask & 1 << ui) != 0)
            {
                return ui;
            }
            for (int i = 0; i < 32; i++)
            {
                if ((mask & 1 << i) != 0)
                {
                    return i;
                }
            }
            // An empty mask, including a failed read, gives the "UI" layer or the fixed fallback
            // when that name doesn't exist.
            return ui < 0 ? 5 : ui;
        }

        /// <summary>
        /// Called by Runner.OnGUI, several times a frame, once per GUI event.
        /// </summary>
        private void DrawGUI()
        {
            bool onSetup = OnRunSetup();
            float scale = Scale();
            // w and h are the screen size in scaled units; all rects below use them. At 2560x1440
            // with auto scale, scale is 1.33, giving 1920x1080.
            float w = Screen.width / scale;
            float h = Screen.height / scale;
            btnRect = new Rect(w - 200f, 14f, 180f, 44f);
            // Runs even off the setup screen so the overlay's parts get hidden there.
            SyncCanvas(scale, onSetup);
            if (!onSetup)
            {
                return;
            }
            BuildStyles();
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                if (!show)
                {
                    if (GUI.Button(btnRect, T("开局定制", "Start picker") + (HasAnyPick() ? " ●" : ""), sBig))
                    {
                        // Deferred to the next Tick so state doesn't change between OnGUI events
                        // of the same frame.
                        pending = () => { show = true; };
                    }
                }
                else
                {
                    DrawView(w, h);
                }
            }
            catch (Exception e)
            {
                // ArgumentException is dropped without logging; other errors are logged and the
                // matrix is still restored.
                if (!(e is ArgumentException))
                {
                    Logger.LogError(e);
                }
            }
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Draws the title bar, the left blocks with their current picks, the infuse toggle and
        /// help text, then the right-hand grid for the selected slot.
        /// </summary>
        private void DrawView(float W, float H)
        {
            // Reset on each pass and set again by DrawArtifacts when the mouse is over a tile.
            hoverOption = null;
            GUI.Box(new Rect(0f, 0f, W, TopH), GUIContent.none, sBar);
            GUI.Label(new Rect(16f, 14f, 160f, 32f), T("开局定制", "Start picker"), sTitle);
            GUI.Label(new Rect(170f, 19f, W - 600f, 28f), ctxTitle, sHeader);
            if (GUI.Button(new Rect(W - 116f, 11f, 104f, 36f), T("✕ 关闭", "✕ Close"), sButton))
            {
                pending = CloseView;
            }
            if (slots.Count > 0 && GUI.Button(new Rect(W - 356f, 11f, 230f, 36f), T("清空这里显示的全部设置", "Clear everything shown"), sButton))
            {
                pending = ClearAll;
            }
            if (slots.Count == 0)
            {
                GUI.Label(new Rect(40f, 98f, W - 80f, 60f), T("现在没有能定制的项目。", "Nothing to set right now."), sHeader);
                return;
            }

            // 左侧: 每个位置一块 / left: one block per slot
            float y = 68f;
            for (int i = 0; i < slots.Count; i++)
            {
                Slot slot = slots[i];
                List<string> cur = Current(slot);
                bool isArtifact = slot.kind == SlotKind.Artifact;
                float rowH = isArtifact ? 40f : 24f;
                float boxH = 34f + slot.picks * rowH + 6f;
                Rect box = new Rect(10f, y, 310f, boxH);
                // A copy is needed because the lambda would otherwise capture the shared loop
                // variable and see its final value.
                int idx = i;
                if (GUI.Button(box, GUIContent.none, i == section ? sSideOn : sSide))
                {
                    pending = () =>
                    {
                        section = idx;
                        artScroll = Vector2.zero;
                    };
                }
                GUI.Label(new Rect(box.x + 10f, box.y + 6f, box.width - 20f, 24f), slot.label, i == section ? sLabel : sHeader);
                for (int k = 0; k < slot.picks; k++)
                {
                    Rect row = new Rect(box.x + 14f, box.y + 32f + k * rowH, box.width - 24f, rowH);
                    string id = cur[k];
                    // Shows the option name, or the grey random text for an empty pick. An id
                    // missing from the options falls to NameOf, which gives the not-available
                    // text.
                    Option opt = string.IsNullOrEmpty(id) ? null : slot.options.FirstOrDefault(x => x.id == id);
                    string text = opt != null
                        ? opt.name
                        : string.IsNullOrEmpty(id)
                            ? T("<color=#9a9aa5>随机（不指定）</color>", "<color=#9a9aa5>Random (not set)</color>")
                            : NameOf(slot, id);
                    if (isArtifact && opt != null && opt.icon != null)
                    {
                        DrawSprite(new Rect(row.x, row.y + 2f, 36f, 36f), opt.icon);
                        row.x += 44f;
                        row.width -= 44f;
                    }
                    // Only multi-pick slots that aren't artifact slots are numbered "1. ", "2. ".
                    string number = slot.picks <= 1 || isArtifact ? "" : (k + 1).ToString() + ". ";
                    GUI.Label(new Rect(row.x, row.y + (isArtifact ? 9f : 2f), row.width, 22f), number + text, sLabel);
                }
                y += boxH + 8f;
            }

            bool infuseOn = Infuse.Option.Value;
            Rect infuseBox = new Rect(10f, y, 310f, 64f);
            if (GUI.Button(infuseBox, GUIContent.none, infuseOn ? sSideOn : sSide))
            {
                // Flips the stored infuse option on the next Tick.
                pending = () => { Infuse.Option.Value = !Infuse.Option.Value; };
            }
            GUI.Label(new Rect(infuseBox.x + 10f, infuseBox.y + 6f, infuseBox.width - 20f, 24f),
                T("卡牌奖励都带注能（虫裔）", "Infused card rewards (Wurmkin)"), infuseOn ? sLabel : sHeader);
            GUI.Label(new Rect(infuseBox.x + 14f, infuseBox.y + 34f, infuseBox.width - 24f, 24f),
                infuseOn
                    ? T("<color=#9be37a>开：之后新开的局，拿到的卡都带注能</color>", "<color=#9be37a>On: in new runs, every card you get is Infused</color>")
                    : T("<color=#9a9aa5>关（点一下打开）</color>", "<color=#9a9aa5>Off (click to turn on)</color>"),
                sLabel);
            y += infuseBox.height + 8f;

            // The extra note shows only when either clan is left random.
            bool bothClans = ctx.HasMain && ctx.HasSub;
            GUI.Label(new Rect(14f, y + 4f, 300f, H - y - 10f),
                T("没选的照常随机。每项只跟它相关的氏族绑定：主氏族卡跟主氏族，勇者升级跟主氏族+勇者，副氏族卡跟副氏族，单位和神器跟两边（某边选随机时，对那边任意氏族都生效）。"
                    + (bothClans ? "" : "\n\n有氏族是随机的：只显示不依赖它的项目，单位和神器只列已确定那边的和通用的。"),
                  "Anything not set stays random. Each pick is tied only to what it depends on: main-clan card to the main clan, champion upgrades to main clan + champion, allied card to the allied clan, unit and artifacts to both (a side left random matches any clan)."
                    + (bothClans ? "" : "\n\nA clan is random: only picks that don't need it are shown.")),
                sSmall);

            // 右侧: 当前位置的可选项 / right: the options of the selected slot
            Slot current = CurrentSlot;
            if (current == null)
            {
                return;
            }
            // The width takes off the side nav, gap and padding.
            Rect content = new Rect(SideW + Gap, 68f, W - SideW - Gap - Pad, H - TopH - 20f);
            // Hint text per slot kind; the artifact hint includes the pick count.
            string hint = current.kind == SlotKind.Artifact
                ? T(string.Format("点神器选中（最多 {0} 个，就是开局二选一的选项），再点一次取消。鼠标停在神器上看大图和说明。", current.picks),
                    string.Format("Click to pick (up to {0}: the starting draft options), click again to un-pick. Hover for details.", current.picks))
                : current.kind == SlotKind.Upgrade
                    ? T("每张卡是勇者走这条路线第一级后的样子。选 2 条，升级时给的两个选项就是它们，再点一次取消。",
                        "Each card shows the champion after the path's first upgrade. Pick 2: the upgrade options offered.")
                    : T("点卡选中，开局随机塞进牌组的那张就换成它；再点一次取消。",
                        "Click a card to make it the starting card; click again to un-pick.");
            GUI.Label(new Rect(content.x, content.y, content.width, 24f), hint, sSmall);
            Rect inner = new Rect(content.x, content.y + 30f, content.width, content.height - 30f);
            if (current.kind == SlotKind.Artifact)
            {
                DrawArtifacts(inner, current);
            }
            else
            {
                DrawCards(inner, current);
            }
            // forceHover replaces whatever the grid found under the mouse.
            if (forceHover != null)
            {
                hoverOption = forceHover;
            }
            if (hoverOption != null && current.kind == SlotKind.Artifact)
            {
                DrawArtifactTip(hoverOption, W, H);
            }
        }

        /// <summary>
        /// Tries every column count from 1 to count and keeps the tallest card that fits. For
        /// example, 3 cards in 1576x972 give 302 for 1 column and 430 for both 2 and 3 columns. The
        /// tie goes to 3 columns, because 1 row beats 2.
        /// </summary>
        private void DrawCards(Rect area, Slot sl)
        {
            int count = sl.options.Count;
            if (count == 0)
            {
                GUI.Label(area, T("这个位置没有可选的卡", "No options here"), sHeader);
                return;
            }
            bool isUpgrade = sl.kind == SlotKind.Upgrade;
            float below = isUpgrade ? 34f : 8f; // 卡下方留给路线名的高度 / room under a card for the path name
            float aspect = cardNative.x / cardNative.y;

            // 找出让卡最大的列数 / the column count that gives the biggest cards
            int bestCols = 1;
            int bestRows = int.MaxValue;
            float bestH = 0f;
            for (int cols = 1; cols <= count; cols++)
            {
                int rows = Mathf.CeilToInt((float)count / cols);
                float byHeight = (area.height - rows * (below + Gap)) / rows;
                // Card width is height times aspect times 1.08, minus 4 of slack; height is capped
                // at 430.
                float byWidth = (area.width - (cols - 1) * Gap) / cols / (aspect * 1.08f) - 4f;
                float h = Mathf.Min(byHeight, byWidth, 430f);
                // Heights within 0.5 of each other count as equal, and the one with fewer rows
                // wins.
                if (h > bestH + 0.5f || (h > bestH - 0.5f && rows < bestRows))
                {
                    bestH = Mathf.Max(h, bestH);
                    bestCols = cols;
                    bestRows = rows;
                }
            }
            float cardH = bestH;
            float cardW = cardH * aspect * 1.08f;
            int colCount = bestCols;
            int rowCount = Mathf.CeilToInt((float)count / colCount);
            float gridW = colCount * cardW + (colCount - 1) * Gap;
            float gridH = rowCount * (cardH + below + Gap);
            float left = area.x + (area.width - gridW) / 2f;
            float top = area.y + Mathf.Max(0f, (area.height - gridH) / 2f);
            // For example, 430 / (450 * 1.08) gives 0.885.
            cardK = cardH / (cardNative.y * 1.08f);
            // Arrays are reallocated only when the option count changes.
            if (cardRects.Length != count)
            {
                cardRects = new Rect[count];
                cardSides = new TooltipSide[count];
            }
            bool repaint = Event.current.type == EventType.Repaint;
            int hovered = -1;
            List<string> cur = Current(sl);
            Vector2 mouse = Event.current.mousePosition;
            for (int i = 0; i < count; i++)
            {
                int row = i / colCount;
                int col = i % colCount;
                int inRow = Mathf.Min(colCount, count - row * colCount);
                // A short last row is centred: 5 cards in 3 columns put the last 2 in the middle.
                float rowLeft = left + (gridW - (inRow * cardW + (inRow - 1) * Gap)) / 2f;
                Rect rect = new Rect(rowLeft + col * (cardW + Gap), top + row * (cardH + below + Gap), cardW, cardH);
                cardRects[i] = rect;
                // The rightmost column opens its tooltip to the left; a single column opens right.
                cardSides[i] = col == colCount - 1 && colCount > 1 ? TooltipSide.Left : TooltipSide.Right;
                Option opt = sl.options[i];
                if (!cardUIs.ContainsKey(i))
                {
                    GUI.Box(rect, opt.name + "\n" + T("加载中…", "loading…"), sTile);
                }
                Rect frame = new Rect(rect.x - 4f, rect.y - 4f, rect.width + 8f, rect.height + below + 8f);
                int pick = cur.IndexOf(opt.id);
                // 焦点卡的说明框盖住的卡不画框 / cards under the focused card's tooltip get no frame
                int offset = focusedCard >= 0 && focusedCard < count
                    ? (i - focusedCard) * (cardSides[focusedCard] == TooltipSide.Left ? -1 : 1)
                    : 0;
                bool underTip = offset >= 1 && offset <= 2 && i / colCount == focusedCard / colCount;
                if (!underTip)
                {
                    if (pick >= 0)
                    {
                        GUI.Box(frame, GUIContent.none, sFrameSel);
                        GUI.Label(new Rect(rect.x + rect.width / 2f - 45f, rect.y - 2f, 90f, 26f),
                            sl.picks > 1
                                ? T(string.Format("已选 {0}", pick + 1), string.Format("Pick {0}", pick + 1))
                                : T("已选", "Picked"),
                            sBadge);
                    }
                    else if (frame.Contains(mouse))
                    {
                        GUI.Box(frame, GUIContent.none, sFrameHover);
                    }
                }
                if (frame.Contains(mouse))
                {
                    hovered = i;
                }
                if (isUpgrade)
                {
                    GUI.Label(new Rect(rect.x - 20f, rect.yMax + 8f, rect.width + 40f, 26f), opt.name, sPathName);
                }
                string pickId = opt.id;
                // An invisible button over the whole frame, path name included, takes the click.
                if (GUI.Button(frame, GUIContent.none, GUIStyle.none))
                {
                    pending = () => TogglePick(sl, pickId);
                }
            }
            // hoverCard is set only on Repaint, so the other OnGUI events of the frame don't
            // overwrite it.
            if (repaint)
            {
                hoverCard = hovered;
            }
            // Every built card is placed again, since cardRects and cardK may have changed with
            // the window size.
            foreach (KeyValuePair<int, CardUI> pair in cardUIs)
            {
                PlaceCard(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Tiles are 150 with a 164 pitch, inside a scroll view whose content is 20 narrower than
        /// the area. At width 1576 that gives 9 columns with a grid 1462 wide and a 47 left margin.
        /// </summary>
        private void DrawArtifacts(Rect area, Slot sl)
        {
            int cols = Mathf.Max(1, Mathf.FloorToInt((area.width - 20f + Gap) / 164f));
            int rows = Mathf.CeilToInt((float)sl.options.Count / cols);
            float gridW = cols * 150f + (cols - 1) * Gap;
            float left = Mathf.Max(0f, (area.width - 20f - gridW) / 2f);
            List<string> cur = Current(sl);
            artScroll = GUI.BeginScrollView(area, artScroll, new Rect(0f, 0f, area.width - 20f, rows * 164f));
            try
            {
                // Inside the scroll view, the mouse position is in content coordinates, the same
                // as the tile rects.
                Vector2 mouse = Event.current.mousePosition;
                for (int i = 0; i < sl.options.Count; i++)
                {
                    // Tile positions are in scroll content coordinates; the visibility test below
                    // compares them with the scroll offset.
                    Rect tile = new Rect(left + i % cols * 164f, i / cols * 164f, 150f, 150f);
                    // 只画看得见的格子 / only visible tiles are drawn
                    if (tile.yMax < artScroll.y || tile.y > artScroll.y + area.height)
                    {
                        continue;
                    }
                    Option opt = sl.options[i];
                    GUI.Box(tile, GUIContent.none, sTile);
                    DrawSprite(new Rect(tile.x + 33f, tile.y + 10f, 84f, 84f), opt.icon);
                    GUI.Label(new Rect(tile.x + 6f, tile.y + 84f + Gap, 138f, 50f), opt.name, sCardName);
                    int pick = cur.IndexOf(opt.id);
                    bool hovered = tile.Contains(mouse);
                    if (pick >= 0)
                    {
                        GUI.Box(tile, GUIContent.none, sFrameSel);
                        GUI.Label(new Rect(tile.x + 4f, tile.y + 4f, 30f, 26f), (pick + 1).ToString(), sBadge);
                    }
                    else if (hovered)
                    {
                        GUI.Box(tile, GUIContent.none, sFrameHover);
                    }
                    if (hovered)
                    {
                        hoverOption = opt;
                    }
                    string pickId = opt.id;
                    if (GUI.Button(tile, GUIContent.none, GUIStyle.none))
                    {
                        pending = () => TogglePick(sl, pickId);
                    }
                }
            }
            finally
            {
                // finally keeps BeginScrollView and EndScrollView paired even when drawing a tile
                // throws.
                GUI.EndScrollView();
            }
        }

        /// <summary>
        /// Places a 460-wide tip right of the mouse, or left of it when it would pass W. For
        /// example, at W 1920 with mouse x 1500, x becomes 1024. The tip keeps its y between the
        /// title bar and the bottom edge.
        /// </summary>
        private void DrawArtifactTip(Option o, float W, float H)
        {
            float textW = 266f;
            float scale = Scale();
            string text = string.IsNullOrEmpty(o.rich) ? o.info : o.rich;
            // Requests the text at physical pixel size, width and font times scale, so the
            // rendered image stays sharp under the GUI matrix.
            richText.Request(text, textW * scale, TipFont * scale);
            bool rich = richText.Shows(text, textW * scale, TipFont * scale);
            // When the rich image is not shown yet, the height comes from laying out the plain
            // info with sLabel.
            float textH = rich ? richText.PixelHeight / scale : sLabel.CalcHeight(new GUIContent(o.info), textW);
            // The tip is at least 174 tall, enough for the 150 icon plus margins, and otherwise
            // grows with name and text height.
            float tipH = Mathf.Max(174f, 24f + sTipName.CalcHeight(new GUIContent(o.name), textW) + 24f + textH + 20f);
            Vector2 mouse = Event.current.mousePosition;
            float x = mouse.x + 24f + 460f > W ? mouse.x - 460f - 16f : mouse.x + 24f;
            float y = Mathf.Clamp(mouse.y - 20f, TopH, H - tipH - 6f);
            Rect tip = new Rect(x, y, 460f, tipH);
            GUI.Box(tip, GUIContent.none, sTip);
            GUI.Box(tip, GUIContent.none, sFrameHover);
            DrawSprite(new Rect(tip.x + 14f, tip.y + 12f, 150f, 150f), o.icon);
            float textX = tip.x + 150f + 30f;
            float nameH = sTipName.CalcHeight(new GUIContent(o.name), textW);
            GUI.Label(new Rect(textX, tip.y + 12f, textW, nameH), o.name, sTipName);
            GUI.Label(new Rect(textX, tip.y + 14f + nameH, textW, 22f), o.sub, sSmall);
            if (rich)
            {
                // The image is drawn at its pixel size divided by scale, which the GUI matrix maps
                // back to one texel per screen pixel.
                GUI.DrawTextureWithTexCoords(new Rect(textX, tip.y + 40f + nameH, richText.PixelWidth / scale, textH), richText.Texture, richText.Uv, true);
                return;
            }
            GUI.Label(new Rect(textX, tip.y + 40f + nameH, textW, tipH - nameH - 46f), o.info, sLabel);
        }

        // 按比例居中画精灵 / draws a sprite centred, keeping its aspect
        private static void DrawSprite(Rect r, Sprite sp)
        {
            if (sp == null || sp.texture == null)
            {
                return;
            }
            Rect src = sp.textureRect;
            Texture tex = sp.texture;
            Rect uv = new Rect(src.x / tex.width, src.y / tex.height, src.width / tex.width, src.height / tex.height);
            float aspect = src.width / src.height;
            Rect dest = aspect >= 1f
                ? new Rect(r.x, r.y + (r.height - r.width / aspect) / 2f, r.width, r.width / aspect)
                : new Rect(r.x + (r.width - r.height * aspect) / 2f, r.y, r.height * aspect, r.height);
            GUI.DrawTextureWithTexCoords(dest, tex, uv, true);
        }

        /// <summary>
        /// Lives on the hidden runner object and forwards Unity's frame and GUI callbacks to the
        /// plugin; it does nothing while owner is null.
        /// </summary>
        private class Runner : MonoBehaviour
        {
            public Plugin owner;

            private void Update()
            {
                owner?.Tick();
            }

            private void OnGUI()
            {
                owner?.DrawGUI();
            }
        }
    }
}

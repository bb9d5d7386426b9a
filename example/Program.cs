// The host's part, not the plug-in: the stand-in game loads its world, the mod loader creates
// the plug-in, and each typed command plays the player (keys, mouse, the setup screen's choice)
// or the game (start a run, a card reward), then runs frames so it takes effect.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

const string Usage = "commands: clans [MAIN CHAMPION SUB] | frame [N] | key NAME | move X Y | click X Y | screen"
    + " | lang NAME | start | reward CARD | setup | quit";
var game = GameWorld.Load();
var sm = game.GetSaveManager();
var data = sm.GetAllGameData();
new GameObject("BepInEx_Manager").AddComponent<MT2StartPicker.Plugin>();
StandIn.RunFrame();
Console.WriteLine(Usage);

while (true)
{
    Console.Write("> ");
    string line = Console.ReadLine();
    // ReadLine gives null once input ends (the console closes or a piped file runs out), so the
    // loop stops; the extra newline ends the dangling prompt.
    if (line == null)
    {
        Console.WriteLine();
        break;
    }
    // With piped input the typed text never appears on screen, so echoing it keeps each command
    // next to its output in the transcript.
    if (Console.IsInputRedirected)
    {
        Console.WriteLine(line);
    }
    // Empty entries are dropped, so runs of spaces don't shift the arguments; no argument can
    // contain a space.
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0)
    {
        continue;
    }
    // Only the command word is case-insensitive; clan, card and language arguments are passed on
    // exactly as typed.
    string cmd = a[0].ToLowerInvariant();
    if (cmd == "quit")
    {
        break;
    }
    try
    {
        switch (cmd)
        {
            // Any other argument count for clans falls through to default, which prints the usage
            // and skips the frames.
            case "clans" when a.Length == 1:
                foreach (var c in data.GetAllClassDatas())
                {
                    // The numbers listed here are the champion indexes that "clans MAIN CHAMPION
                    // SUB" expects, e.g. "0 X, 1 Y".
                    var champions = Enumerable.Range(0, c.ChampionCount).Select(i => i + " " + c.GetChampionCard(i).GetName());
                    Console.WriteLine($"clan {c.GetID()} ({c.GetTitle()}): champions {string.Join(", ", champions)}");
                }
                foreach (var c in data.GetAllCardData())
                {
                    Console.WriteLine($"card {c.GetID()}: {c.GetName()} ({c.GetCardType()})");
                }
                foreach (var r in data.GetAllCollectableRelicData())
                {
                    Console.WriteLine($"relic {r.GetID()}: {r.GetName()}");
                }
                break;
            case "clans" when a.Length == 4:
                ClassData main = Clan(a[1]), sub = Clan(a[3]);
                // The index is not range-checked here; a bad one fails later, when start reads the
                // clan's champion list.
                int champion = int.Parse(a[2]);
                ((RunSetupScreen)game.GetScreenManager().GetScreen(ScreenName.RunSetup)).Choose(main, champion, sub);
                Console.WriteLine($"chose main {main?.GetID() ?? "random"}, champion {champion}, sub {sub?.GetID() ?? "random"}");
                break;
            case "frame":
                // A count of zero or below runs no frames but still reports that count.
                int n = a.Length > 1 ? int.Parse(a[1]) : 1;
                for (int i = 0; i < n; i++)
                {
                    StandIn.RunFrame();
                }
                Console.WriteLine($"ran {n} frame(s)");
                break;
            case "key":
                // Key names are matched ignoring case; an unknown name throws ArgumentException
                // and a missing one IndexOutOfRangeException, and both reach the catch below.
                StandIn.PressKey(Enum.Parse<KeyCode>(a[1], true));
                Console.WriteLine("pressed " + a[1]);
                break;
            case "move":
            case "click":
                // Invariant culture makes "12.5" parse the same on machines whose locale uses a
                // decimal comma.
                var at = new Vector2(float.Parse(a[1], CultureInfo.InvariantCulture), float.Parse(a[2], CultureInfo.InvariantCulture));
                if (cmd == "click")
                {
                    StandIn.Click(at);
                }
                else
                {
                    StandIn.Mouse = at;
                }
                Console.WriteLine($"{cmd} at {at}");
                break;
            case "screen":
                foreach (var d in StandIn.Drawn)
                {
                    // Escaping newlines keeps each drawn item on a single output line.
                    Console.WriteLine(d.ToString().Replace("\n", "\\n"));
                }
                // FindObjectsOfTypeAll also returns prefabs, assets and inactive objects, so only
                // objects in a loaded scene and active in the hierarchy are listed.
                foreach (var ui in Resources.FindObjectsOfTypeAll<CardUI>()
                    .Where(u => u.gameObject.scene.IsValid() && u.gameObject.activeInHierarchy))
                {
                    var rt = (RectTransform)ui.transform;
                    // "-" marks a card UI that has not been given a card state yet.
                    Console.WriteLine($"cardui {(ui.ShownState == null ? "-" : Card(ui.ShownState))} at {rt.anchoredPosition}"
                        + $" scale {rt.localScale.x:0.###}{(ui.Focused ? " focused" : "")}");
                }
                break;
            case "lang":
                I2.Loc.LocalizationManager.CurrentLanguage = a[1];
                Console.WriteLine("language " + a[1]);
                break;
            case "start":
                // StartRun rolls any side left random, clears the deck, adds the chosen champion
                // card and applies the start-of-run effects, so the lines below show that fresh
                // state.
                sm.StartRun();
                Console.WriteLine($"run {sm.GetMainClass().GetID()} champion {sm.GetMainChampionIndex()} + {sm.GetSubClass().GetID()}, deck:");
                foreach (var c in sm.GetDeckState())
                {
                    Console.WriteLine("  " + Card(c));
                }
                Console.WriteLine("artifact offer: " + string.Join(", ", sm.GetStartDraftOffer().Select(r => r.GetID())));
                // The offer comes from the main clan's upgrade tree for the chosen champion, fed
                // with the champion card in the deck.
                var offer = sm.GetMainClass().GetUpgradeTree(sm.GetMainChampionIndex())
                    .GetRandomChoices(sm.GetDeckState().First(c => c.IsChampionCard()));
                Console.WriteLine("champion upgrade offer: " + string.Join(", ", offer.Select(u => u.GetID())));
                break;
            case "reward":
                // An unknown id becomes a FormatException so the catch prints the usage instead of
                // crashing on null.
                var card = data.FindCardData(a[1]) ?? throw new FormatException("no card " + a[1]);
                Console.WriteLine("reward: " + Card(sm.AddCardToDeck(card)));
                break;
            case "setup":
                sm.EndRun();
                Console.WriteLine("run ended, back on the setup screen");
                break;
            default:
                Console.WriteLine(Usage);
                // continue here, unlike break, skips the frames run after a command.
                continue;
        }
    }
    catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is IndexOutOfRangeException)
    {
        // An out-of-range champion index surfaces as ArgumentOutOfRangeException, which is an
        // ArgumentException and so is caught here too.
        Console.WriteLine(e.Message + "\n" + Usage);
        continue;
    }
    // frame already ran its own frames, and screen only reports, so neither gets the extra frames.
    if (cmd != "frame" && cmd != "screen")
    {
        for (int i = 0; i < 4; i++)
        {
            StandIn.RunFrame();
        }
    }
}

// A clan by id; "-" leaves the side random.
ClassData Clan(string id)
{
    // The ternary binds first, so "-" gives null without a lookup; ids are compared exactly, with
    // case counting.
    return id == "-" ? null : data.GetAllClassDatas().FirstOrDefault(c => c.GetID() == id) ?? throw new FormatException("no clan " + id);
}

// A card with its upgrades and traits.
static string Card(CardState c)
{
    // Upgrade ids are listed in the order they were applied.
    var upgrades = c.GetCardStateModifiers().GetCardUpgrades().Select(u => u.GetUpgradeData().GetID());
    return $"{c.GetCardData().GetName()} upgrades [{string.Join(", ", upgrades)}] traits [{string.Join(", ", c.GetTraitStateNames())}]";
}

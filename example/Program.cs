// Plays the host's part: loads the plug-in as the mod loader does into the game's scene, then reads one
// command a line from standard input and prints what a player would see after each.
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using Networking;
using Stubs;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

// Exactly one argument is expected: the folder used as the loader's config path.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example CONFIG_FOLDER   (commands on standard input)");
    return 1;
}
// Set before the plug-in is loaded, because LoadPlugins adds the plug-in with AddComponent, which
// runs its Awake at once.
Paths.ConfigPath = Path.GetFullPath(args[0]);
GameScene.Load();
// Single throws unless the assembly holds exactly one [BepInPlugin] class.
var plugin = Loader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "QuickWardrobe.dll"))).Single();
// One frame runs Update before the first command, so the first Show sees the plug-in's startup
// work.
Engine.Frame();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces collapse, and a blank line is skipped without being echoed.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + line);
    switch (words[0])
    {
        case "open": GameScene.SetPassportOpen(true); break;
        case "close": GameScene.SetPassportOpen(false); break;
        case "click":
        case "rclick":
            if (!Engine.Click(words[1], words[0] == "rclick")) Console.WriteLine($"nothing named {words[1]} is shown");
            break;
        // Shift is a toggle here: it stays held until the next shift command.
        case "shift": Keyboard.current.shiftKey.isPressed = !Keyboard.current.shiftKey.isPressed; break;
        // Wait advances whole frames of 1/60 s, so "wait 0.5" runs 30 frames.
        case "wait": Engine.Wait(float.Parse(words[1])); break;
        case "set":
            // "set General.SlotCount 3" gives section General and key SlotCount, and the value is
            // parsed to the entry's type.
            var name = words[1].Split('.');
            plugin.Config[name[0], name[1]].SetSerializedValue(words[2]);
            break;
        // The last message in NetworkClient.Sent is handed back to Deliver together with N.
        case "remote": NetworkClient.Deliver(NetworkClient.Sent.Last(), int.Parse(words[1])); break;
        case "reload": GameScene.Load(); break;
        default: Console.WriteLine("commands: open, close, click NAME, rclick NAME, shift, wait SECONDS, set SECTION.KEY VALUE, remote N, reload"); break;
    }
    // A frame after every command lets Update react before the state is printed.
    Engine.Frame();
    Show();
}
return 0;

static void Show()
{
    var pm = PassportManager.instance;
    // Tabs are listed as ProfileButton1, 2 and so on, until the first number with no active object
    // of that name.
    for (int slot = 1; Engine.Find("ProfileButton" + slot) is GameObject tab; slot++)
    {
        var label = tab.transform.Find("Number").GetComponent<TextMeshProUGUI>();
        var border = tab.GetComponent<PassportButton>().border;
        // A tab is shown as worn only when its label is bold and its border has the passport's
        // active colour.
        bool lit = label.fontStyle == FontStyles.Bold && border.color.Equals(pm.activeBorderColor);
        var rt = (RectTransform)tab.transform;
        Console.WriteLine($"  tab {Plain(label.text),-4} at {rt.anchoredPosition} scale {rt.localScale.x:0.##}{(lit ? "  [worn]" : "")}");
    }
    if (Engine.Find("QuickWardrobe_ProfileTabs") is GameObject tabs)
        Console.WriteLine($"  tabs pinned to {tabs.transform.parent.name} at {((RectTransform)tabs.transform).anchoredPosition}");
    if (Engine.Find("Status")?.GetComponent<TextMeshProUGUI>().text is string status && status.Length > 0)
        Console.WriteLine("  status: " + status.Replace("\n", " / "));
    if (Engine.Find("Question") is GameObject question)
        Console.WriteLine($"  asks: {question.GetComponent<TextMeshProUGUI>().text} [Confirm] [Cancel]");
    var cust = Customization.instance;
    // The Select overload with an index is used, so the array position is the cosmetic kind and
    // the stored value is the option index within that kind.
    var worn = Character.localCharacter.data.cosmetics.Select((index, kind) => $"{(CosmeticType)kind} {cust.options[kind][index].name}");
    Console.WriteLine("  wears: " + string.Join(", ", worn));
    foreach (var at in PoofSpawner.spawned)
        Console.WriteLine($"  poof around {Character.allCharacters.First(c => c.transform.position.Equals(at)).name}");
    // Cleared after printing, so each poof is reported once.
    PoofSpawner.spawned.Clear();
}

// Strips every "<...>" tag, so "1<size=55%> -</size>" prints as "1 -".
static string Plain(string richText) => Regex.Replace(richText, "<[^>]*>", "");

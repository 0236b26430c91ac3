// The example host plays the BepInEx loader and the game: it loads the built plugin the way the
// loader does, runs the engine's frame loop over the live components and reads one command a line.
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using Object = UnityEngine.Object;

// Fills the engine's and the game's statics from the arguments, starts the plugin, then turns each
// input line into a frame or a game event until quit or end of input. The current player, its save
// record, the set of started components and the last mouse position are shared across commands.
// Frame and Send look up live components on each call, so any created since then join at the next
// call. Click and show read GUI.Drawn, which holds only the last frame's Repaint, so a frame must
// run before either finds anything.
var culture = CultureInfo.InvariantCulture;
// args[0] is the game folder and args[1] the account id, defaulting to the working folder and 1; a
// non-numeric id throws before the plugin loads.
Paths.GameRootPath = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
MainPlayerData.Instance = new MainPlayerData { accountId = args.Length > 1 ? ulong.Parse(args[1], culture) : 1UL };
Singleton<GameManagerCC>.Instance = new GameManagerCC();
Singleton<GUIManager>.Instance = new GUIManager();
var record = new PlayerSaved();
Player player = null;

// The loader constructs the plugin class that carries [BepInPlugin] and calls Load.
var pluginType = Assembly.Load("CaveCrawlersTweaks").GetTypes()
    .Single(t => t.IsSubclassOf(typeof(BasePlugin)) && t.GetCustomAttribute<BepInPlugin>() is not null);
var plugin = (BasePlugin)Activator.CreateInstance(pluginType);
plugin.Load();

// HashSet.Add returns true only the first time, so Frame's Where(started.Add) picks each component
// for Start once.
var started = new HashSet<MonoBehaviour>();
var mouse = new Vector2(-1, -1);

void Send(string message, params object[] arguments)
{
    foreach (var component in Object.FindObjectsOfType<MonoBehaviour>())
        component.GetType().GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(component, arguments);
}

// One frame: Start once, Update, LateUpdate, then OnGUI for each input event and for Repaint.
void Frame(KeyCode key = KeyCode.None, int presses = 1, string typed = "", Vector2? click = null)
{
    Time.frameCount++;
    // Set before Update so GetKeyDown sees the key through this frame's Update and LateUpdate; it
    // is cleared at the end of the frame.
    if (key != KeyCode.None) Input.KeysDown.Add(key);
    foreach (var component in Object.FindObjectsOfType<MonoBehaviour>().Where(started.Add))
        component.GetType().GetMethod("Start")?.Invoke(component, null);
    Send("Update");
    Send("LateUpdate");
    var events = new List<Event>();
    if (click is Vector2 point) { mouse = point; events.Add(new Event { type = EventType.MouseDown, mousePosition = point }); }
    // Each press is its own KeyDown event with its own OnGUI pass: "key F9 3" gives three passes,
    // after any MouseDown and before typed characters.
    if (key != KeyCode.None) events.AddRange(Enumerable.Repeat(0, presses).Select(_ => new Event { type = EventType.KeyDown, keyCode = key, mousePosition = mouse }));
    events.AddRange(typed.Select(c => new Event { type = EventType.KeyDown, character = c, mousePosition = mouse }));
    foreach (var input in events) { Event.current = input; Send("OnGUI"); }
    // Cleared just before the Repaint, and only a Repaint records, so afterwards Drawn holds
    // exactly this frame's output for show and click.
    GUI.Drawn.Clear();
    Event.current = new Event { type = EventType.Repaint, mousePosition = mouse };
    Send("OnGUI");
    Input.KeysDown.Clear();
}

void Quit()
{
    Send("OnApplicationQuit");
    Send("OnDestroy");
    plugin.Unload();
}

string line;
while ((line = Console.ReadLine()) is not null)
{
    // Split in two only, so rest keeps its inner spaces, as a button label or typed text needs.
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    var rest = words.Length > 1 ? words[1] : "";
    var numbers = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words[0])
    {
        case "spawn":
            Object.Destroy(player);
            // Each spawn is a new object with a new pointer and instance id; it is owned by this
            // client and shares the current record.
            player = new Player { view = new PhotonView { IsMine = true }, savedData = record };
            break;
        case "frame":
            for (int i = rest == "" ? 1 : int.Parse(rest, culture); i > 0; i--) Frame();
            break;
        case "wait":
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, culture)));
            break;
        case "key":
            Frame(Enum.Parse<KeyCode>(numbers[0], true), numbers.Length > 1 ? int.Parse(numbers[1], culture) : 1);
            break;
        case "type":
            Frame(typed: rest);
            break;
        case "click":
            // No match leaves a default GUIDrawn with null Text; a match is clicked at its centre,
            // e.g. the rect (20, 20, 300, 40) gives (170, 40), and with no match two numbers click
            // those coordinates.
            var control = GUI.Drawn.FirstOrDefault(d => d.Kind is "button" or "field" && d.Text == rest);
            if (control.Text is null && numbers.Length == 2 && float.TryParse(numbers[0], culture, out var x) && float.TryParse(numbers[1], culture, out var y))
                Frame(click: new Vector2(x, y));
            else if (control.Text is null) Console.WriteLine($"host: nothing drawn with text '{rest}'");
            else Frame(click: new Vector2(control.Rect.x + control.Rect.width / 2, control.Rect.y + control.Rect.height / 2));
            break;
        case "xp":
            ExperienceManager.IncreaseXP(float.Parse(rest, culture), MainPlayerData.Instance);
            break;
        case "select":
            record = new PlayerSaved();
            Characters.OnPlayerSelected(player, record);
            break;
        case "delete":
            DontDestroy.DeletePlayer(record, true);
            break;
        case "screen":
            Screen.width = numbers.Length > 0 ? int.Parse(numbers[0], culture) : 1920;
            Screen.height = numbers.Length > 1 ? int.Parse(numbers[1], culture) : 1080;
            break;
        case "show":
            foreach (var drawn in GUI.Drawn.Where(d => d.Text is not null || d.Texture != Texture2D.whiteTexture))
                Console.WriteLine(string.Create(culture, $"screen: {drawn.Kind}{(drawn.Enabled ? "" : " (disabled)")} [{drawn.Rect.x} {drawn.Rect.y} {drawn.Rect.width} {drawn.Rect.height}] {drawn.Text}"));
            Console.WriteLine($"screen: cursor {Cursor.lockState} visible={Cursor.visible}; NonLookInt={player?.NonLookInt}");
            break;
        case "stats":
            foreach (var stat in Enum.GetValues<StatType>())
                Console.WriteLine(string.Create(culture, $"stat: {stat} {player?.GetStat(stat, true)}"));
            break;
        case "quit":
            Quit();
            return;
        default:
            Console.WriteLine($"host: unknown command '{words[0]}'");
            break;
    }
}
Quit();

// Example host for the Sun Haven plugin: does the game's part. It makes the audio manager, the
// player and the console, starts the plugin as BepInEx does, then runs the lines typed on stdin.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using QFSW.QC;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Wish;

// The plugin component is added last: AddComponent sends Awake at once, so by the time the
// plugin's Awake runs, the audio manager, Player.Instance and the console already exist.
var game = new GameObject("Game");
var audio = game.AddComponent<AudioManager>();
Player.Instance = game.AddComponent<Player>();
var console = game.AddComponent<QuantumConsole>();
var plugin = new GameObject("BepInEx_Manager").AddComponent<QuietCrafting.Plugin>();
Console.WriteLine("Commands: play <clip> [volume] [method], loop <clip> [volume], frame, chat <text>,");
Console.WriteLine("set <Section> <Key> <value>, click <button>, type <text>, screen");

string line;
while ((line = Console.ReadLine()) != null)
{
    // Words are split on single spaces with empty ones dropped, and rest is the line after its
    // first word, so "chat  hello world" gives words[0] "chat" and rest "hello world".
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string rest = line.Trim().Substring(words[0].Length).Trim();
    switch (words[0])
    {
        case "play" when words.Length > 1:
            // The optional fourth word names a public AudioManager method that takes a clip and a
            // volume, found by reflection; without it PlayAudioInternal is used.
            string method = words.Length > 3 ? words[3] : "PlayAudioInternal";
            typeof(AudioManager).GetMethod(method).Invoke(audio, new object[] { new AudioClip(words[1]), Volume(words) });
            // One frame is run before the volume is read, so a method that only queues the clip,
            // as PlayOneShot does, has made its source by the time it is looked up.
            MonoBehaviour.RunFrame();
            // Earlier plays of the same clip stay live, so Last picks the newest source with that
            // clip name, relying on FindObjectsOfTypeAll listing objects in creation order.
            AudioSource played = Resources.FindObjectsOfTypeAll<AudioSource>().Last(source => source.clip.name == words[1]);
            Console.WriteLine($"{words[1]} via {method}: volume {played.volume:0.##}");
            break;
        case "loop" when words.Length > 1:
            // PlayLoop leaves the source at volume 1 and only records the given volume for Update,
            // so "loop rain 0.3" followed by "frame" prints "rain (loop): volume 0.3" unless
            // something changed it.
            audio.PlayLoop(new AudioClip(words[1]), Volume(words));
            Console.WriteLine($"{words[1]} is looping");
            break;
        case "frame":
            MonoBehaviour.RunFrame();
            foreach (AudioSource source in Resources.FindObjectsOfTypeAll<AudioSource>())
                Console.WriteLine($"{source.clip.name}{(source.loop ? " (loop)" : "")}: volume {source.volume:0.##}");
            break;
        case "chat":
            // A null answer prints "(no answer)" while the console is still active and "Console
            // closed" once it has been deactivated; the frame runs only after the answer is
            // printed.
            object answer = console.InvokeCommand(rest);
            Console.WriteLine(answer != null ? $"Console: {answer}" : console.IsActive ? "Console: (no answer)" : "Console closed");
            MonoBehaviour.RunFrame();
            break;
        case "set" when words.Length > 2:
            ConfigEntryBase entry = plugin.Config[words[1], words[2]];
            // The value is everything after the key, inner spaces included: in "set Audio Volume
            // 0.5", rest is "Audio Volume 0.5" and text is "0.5".
            string text = rest.Substring(rest.IndexOf(words[2]) + words[2].Length).Trim();
            if (entry == null) Console.WriteLine($"No setting {words[1]}.{words[2]}");
            else entry.BoxedValue = Convert.ChangeType(text, entry.SettingType, CultureInfo.InvariantCulture);
            break;
        case "click":
            // Only a button whose name equals the rest of the line exactly and whose object and
            // all its parents are active is found; a found button that is not interactable is
            // reported as absent.
            Button button = Resources.FindObjectsOfTypeAll<Button>().FirstOrDefault(candidate => candidate.name == rest && candidate.gameObject.activeInHierarchy);
            if (button == null || !button.interactable) Console.WriteLine($"No active button {rest}");
            else button.onClick.Invoke();
            MonoBehaviour.RunFrame();
            break;
        case "type":
            TMP_InputField field = Resources.FindObjectsOfTypeAll<TMP_InputField>().FirstOrDefault(candidate => candidate.gameObject.activeInHierarchy);
            if (field == null) Console.WriteLine("No search field is open");
            else field.text = rest;
            MonoBehaviour.RunFrame();
            break;
        case "screen":
            // The first Canvas created and still live is printed, whether or not it is active.
            Canvas menu = Resources.FindObjectsOfTypeAll<Canvas>().FirstOrDefault();
            if (menu == null) Console.WriteLine("No menu is open");
            else Print(menu.transform);
            // Continuation lines of a multi-line clipboard are indented by eleven spaces so they
            // sit under the text that follows "Clipboard: ".
            Console.WriteLine("Clipboard: " + GUIUtility.systemCopyBuffer.Replace("\n", "\n           "));
            break;
        default:
            Console.WriteLine("Unknown line: " + line);
            break;
    }
}

// The optional third word is the volume, parsed with a dot as decimal mark: "play bell 0.4" gives
// 0.4, and "play bell" gives 1.
static float Volume(string[] words) => words.Length > 2 ? float.Parse(words[2], CultureInfo.InvariantCulture) : 1f;

// Prints the menu from top to bottom: a group of plain controls on one line, others one a line.
static void Print(Transform node)
{
    // Only children whose own object is active are listed.
    Transform[] shown = node.Cast<Transform>().Where(child => child.gameObject.activeSelf).ToArray();
    // Empty descriptions (plain pictures) and null ones (groups) are dropped from the joined line,
    // and the items are separated by two spaces.
    string line = string.Join("  ", shown.Select(Describe).Where(text => text?.Length > 0));
    // If no shown child is a group, the whole level prints as one line, for example "[OK]  Title"
    // for an OK button and a label; otherwise each child gets its own line and each group is
    // printed recursively.
    if (shown.All(child => Describe(child) != null)) { if (line.Length > 0) Console.WriteLine(line); }
    else
        foreach (Transform child in shown)
            if (Describe(child) is string text) { if (text.Length > 0) Console.WriteLine(text); }
            else Print(child);
}

// A control's text, "" for a plain picture, or null for a group.
static string Describe(Transform node)
{
    if (node.GetComponent<TMP_InputField>() is TMP_InputField field) return $"Search: {field.text}";
    if (node.GetComponent<Button>() is Button button)
    {
        // The caption is the first text on the button or under it; when it is empty, the sprite
        // name of the Icon child is used with its "QuietCrafting." prefix removed.
        string caption = node.GetComponentInChildren<TextMeshProUGUI>()?.text;
        Image icon = node.Find("Icon")?.GetComponent<Image>();
        string shown = string.IsNullOrEmpty(caption) ? icon?.sprite.name.Replace("QuietCrafting.", "") : caption;
        // A caption equal to the button's name is not repeated: a non-interactable button named
        // Sort with caption A-Z prints "[Sort: A-Z (off)]", and one named Close with caption Close
        // prints "[Close]".
        return $"[{node.name}{(shown == null || shown == node.name ? "" : ": " + shown)}{(button.interactable ? "" : " (off)")}]";
    }
    if (node.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI label) return label.text;
    // A node with none of these components counts as a plain picture when it has no children and
    // as a group otherwise.
    return node.childCount == 0 ? "" : null;
}

// Host for the Valheim plugin: creates it as BepInEx does, then turns each line of standard input
// into a game call (sounds, station updates, piece destruction, console commands) and prints the
// volumes that came of it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

var manager = new GameObject("BepInEx_Manager");
// Adding the plugin component creates it and runs its Awake at once.
manager.AddComponent<soldavex.ValheimMods.QuietCrafting>();

var windmill = new GameObject("windmill", typeof(Windmill)).GetComponent<Windmill>();
// The windmill's loop sources are child objects of it, so GetComponentsInChildren also finds them.
windmill.m_sfxLoops = new[] { Source(windmill.gameObject, "windmill_loop_wind"), Source(windmill.gameObject, "windmill_loop_gears") };
var stations = new Dictionary<string, Smelter>();
// The five stations are created up front and cached; the station command creates any other name on
// first use.
foreach (string name in new[] { "$piece_smelter", "$piece_blastfurnace", "$piece_charcoalkiln", "$piece_spinningwheel", "$piece_windmill" }) Station(name);
var cauldron = new GameObject("piece_cauldron", typeof(CraftingStation)).GetComponent<CraftingStation>();
cauldron.m_name = "$piece_cauldron";
Source(cauldron.gameObject, "cauldron_bubbling");
var terminal = new GameObject("Console", typeof(Terminal)).GetComponent<Terminal>();

string line;
while ((line = Console.ReadLine()) != null)
{
    // An empty line gives an empty command and falls through to the terminal.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string command = words.Length > 0 ? words[0] : "";
    if (command == "sfx" && words.Length > 1)
    {
        var sound = new GameObject(words[1], typeof(AudioSource), typeof(ZSFX));
        // An optional third word creates a new parent object of that name, so the sound plays
        // under a named owner.
        if (words.Length > 2) sound.transform.SetParent(new GameObject(words[2]).transform);
        sound.GetComponent<ZSFX>().Play();
        Print(sound.GetComponent<AudioSource>());
    }
    else if (command == "windmill")
    {
        windmill.UpdateAudio(0.02f);
        foreach (AudioSource a in windmill.m_sfxLoops) Print(a);
    }
    else if (command == "station" && words.Length > 1)
    {
        Smelter smelter = Station(words[1]);
        smelter.UpdateSmelter();
        foreach (AudioSource a in smelter.GetComponentsInChildren<AudioSource>()) Print(a);
    }
    else if (command == "cauldron")
    {
        cauldron.FixedUpdate();
        foreach (AudioSource a in cauldron.GetComponentsInChildren<AudioSource>()) Print(a);
    }
    else if (command == "destroy" && words.Length > 1)
    {
        // Each destroy makes a fresh object of the given name with a WearNTear and destroys it at
        // once.
        new GameObject(words[1], typeof(WearNTear)).GetComponent<WearNTear>().Destroy();
        Console.WriteLine(words[1] + " destroyed");
    }
    else
    {
        // Any line that is not one of the commands above, or lacks the words they need, is passed
        // whole to the terminal.
        terminal.TryRunCommand(line);
    }
}

// Once input ends, destroying the manager object also destroys the plugin component and sends it
// OnDestroy; the count then shows how many patched methods still have an owner.
UnityEngine.Object.Destroy(manager);
Console.WriteLine("plugin destroyed, patched methods left: " + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0));

// Returns the cached smelter for the name or builds one: "$piece_smelter" becomes the object
// piece_smelter with the child sources piece_smelter_loop and piece_smelter_fire.
Smelter Station(string name)
{
    if (stations.TryGetValue(name, out Smelter known)) return known;
    var smelter = new GameObject(name.Replace("$", ""), typeof(Smelter)).GetComponent<Smelter>();
    smelter.m_name = name;
    Source(smelter.gameObject, smelter.name + "_loop");
    Source(smelter.gameObject, smelter.name + "_fire");
    return stations[name] = smelter;
}

// The new source is parented under the given object, so lookups through GetComponentsInChildren on
// that object find it.
static AudioSource Source(GameObject parent, string name)
{
    var child = new GameObject(name, typeof(AudioSource));
    child.transform.SetParent(parent.transform);
    return child.GetComponent<AudioSource>();
}

static void Print(AudioSource a)
{
    // Volumes print with the invariant culture, so the decimal mark is always a dot.
    Console.WriteLine(a.name + " volume " + a.volume.ToString(CultureInfo.InvariantCulture));
}

/*
 * Silences chosen game audio clips by patching the game's audio manager with Harmony when the
 * plugin starts, and keeps the chosen clip names in BepInEx config. Awake binds the settings and
 * builds an unchanging SoundCatalog of muted and saved names. It then patches the play methods
 * with a prefix that records each clip in RecentSounds and, optionally, in a once-per-session log,
 * plus a shared transpiler. Config edits, SetMuted and RemoveSaved each replace the catalog as a
 * whole, bump SettingsGeneration and call PlaybackVolumes.Refresh. The saving flag stops the
 * plugin's own config writes from re-entering ReloadCatalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QuietCrafting {

[BepInPlugin(PluginId, PluginName, PluginVersion)]
[BepInProcess("Sun Haven.exe")]
public sealed class Plugin : BaseUnityPlugin {
    public const string PluginId = "local.sunhaven.quietcrafting";
    public const string PluginName = "Quiet Crafting";
    public const string PluginVersion = "0.4.2";

    private static ConfigEntry<bool> modEnabled;
    private static ConfigEntry<bool> logSounds;
    private static ManualLogSource log;
    /// <summary>
    /// Starts from the defaults so queries made before Awake still work. The reference is swapped
    /// whole and no catalog is edited after it is built, so readers see either the old set of names
    /// or the new one.
    /// </summary>
    private static volatile SoundCatalog catalog =
        new SoundCatalog(DefaultSettings.MutedClips, string.Empty);
    private static ConfigEntry<string> mutedClips;
    private static ConfigEntry<string> savedClips;
    private static ConfigFile configFile;
    /// <summary>
    /// True while the plugin writes its own config values, so the SettingChanged handlers those
    /// writes trigger return early from ReloadCatalog.
    /// </summary>
    private static bool saving;
    internal static readonly RecentSounds History = new RecentSounds();
    /// <summary>
    /// Ordinal, unlike the case-insensitive catalog, so names differing only in case are each
    /// logged once.
    /// </summary>
    private static readonly HashSet<string> loggedSounds =
        new HashSet<string>(StringComparer.Ordinal);
    private static readonly object logLock = new object();
    /// <summary>
    /// Incremented after every change that can alter mute results, so holders of older state can
    /// tell it is stale.
    /// </summary>
    internal static int SettingsGeneration { get; private set; }

    private void Awake() {
        log = Logger;
        configFile = Config;
        modEnabled = Config.Bind("General", "Enabled", true,
            "Enable selective sound muting.");
        mutedClips = Config.Bind("Sounds", "MutedClips",
            DefaultSettings.MutedClips,
            "Exact AudioClip names to silence, separated by semicolons. " +
            "Case insensitive. Example: WoodcuttingTable2; ElvenCraftingTable1. " +
            "Empty means mute nothing. Use /sounds in chat to discover names " +
            "and toggle them. No wildcards or file extensions.");
        logSounds = Config.Bind("Diagnostics", "LogSounds", false,
            "Log each sound name once per session to BepInEx/LogOutput.log. " +
            "Reproduce the unwanted sound, then copy its Clip name into " +
            "MutedClips. Only sounds sent through the patched game audio " +
            "methods are listed.");
        ConfigEntry<int> defaultsRevision = Config.Bind("General",
            "DefaultsRevision", 0, new ConfigDescription(
                "Internal marker for upgrading an unchanged older preset. " +
                "Custom blacklists are preserved.", null, new { Browsable = false }));
        // The stored preset is rewritten only when UpgradePreset returns a different string; any
        // other value is left as the user wrote it.
        string upgradedPreset = DefaultSettings.UpgradePreset(
            mutedClips.Value, defaultsRevision.Value);
        if (upgradedPreset != mutedClips.Value) {
            mutedClips.Value = upgradedPreset;
            log.LogInfo("Updated the original 0.1.0 preset to " +
                "WoodcuttingTable2; ElvenCraftingTable1.");
        }
        // Only ever raised, never lowered, so later starts compare against the current revision.
        if (defaultsRevision.Value < DefaultSettings.Revision) {
            defaultsRevision.Value = DefaultSettings.Revision;
        }
        savedClips = Config.Bind("Sounds", "SavedClips", string.Empty,
            "Sounds remembered in the sound menu's Saved sounds tab, including " +
            "previously muted sounds. Use Remove in that tab to unmute and " +
            "forget a sound. Semicolon separated.");
        // Saved names are unioned with muted ones, so writing SavedText back adds any muted name
        // missing from SavedClips and normalises order and separators, e.g. "b;A" becomes "A; b".
        catalog = new SoundCatalog(mutedClips.Value, savedClips.Value);
        savedClips.Value = catalog.SavedText;
        mutedClips.SettingChanged += (_, __) => ReloadCatalog();
        savedClips.SettingChanged += (_, __) => ReloadCatalog();
        // The enabled flag needs no catalog rebuild because IsEffectivelyMuted reads it on every
        // call.
        modEnabled.SettingChanged += (_, __) => {
            SettingsGeneration++;
            PlaybackVolumes.Refresh();
        };
        // Any change to this option clears the seen set, so turning logging back on lists each
        // sound again.
        logSounds.SettingChanged += (_, __) => {
            lock (logLock) {
                loggedSounds.Clear();
            }
        };

        Type audioManager = AccessTools.TypeByName("Wish.AudioManager");
        if (audioManager == null) {
            log.LogError("Wish.AudioManager was not found. No audio was changed.");
            // Returning here skips every patch and the chat command.
            return;
        }

        Harmony harmony = new Harmony(PluginId);
        HarmonyMethod prefix = new HarmonyMethod(typeof(Plugin), nameof(FilterSound));
        HarmonyMethod transpiler = new HarmonyMethod(
            typeof(PlaybackVolumes), nameof(PlaybackVolumes.Transpile));
        int patched = 0;
        // Each name must match exactly one declared method whose first parameter is an AudioClip
        // and which has a float parameter named volume. Otherwise that name is skipped with a
        // warning.
        string[] names = { "PlayAudioInternal", "PlayAudioImmediate", "PlayAudioDontDestroy" };
        foreach (string name in names) {
            MethodInfo[] candidates = AccessTools.GetDeclaredMethods(audioManager)
                .Where(method => method.Name == name && HasAudioParameters(method))
                .ToArray();
            if (candidates.Length != 1) {
                log.LogWarning($"Expected one compatible AudioManager.{name}; " +
                    $"found {candidates.Length}. Skipped.");
                continue;
            }
            try {
                harmony.Patch(candidates[0], prefix: prefix,
                    transpiler: transpiler);
                patched++;
            } catch (Exception ex) {
                log.LogError($"Could not patch AudioManager.{name}: {ex}");
            }
        }

        // Looks for a nested type with an AudioClip field named clip and a float field named
        // volume. It then takes that type's parameterless void methods whose names start with the
        // PlayOneShot callback prefix. Only a single match is patched, and its prefix reads the
        // clip from that instance's field.
        Type[] nestedTypes = audioManager.GetNestedTypes(
            BindingFlags.NonPublic |
            BindingFlags.Public);
        MethodInfo[] queueCallbacks = nestedTypes
            .Where(type => type.GetField("clip",
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Instance)?.FieldType == typeof(AudioClip) &&
                type.GetField("volume",
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Instance)?.FieldType == typeof(float))
            .SelectMany(AccessTools.GetDeclaredMethods)
            .Where(method => method.Name.StartsWith("<PlayOneShot>b__", StringComparison.Ordinal) &&
                method.ReturnType == typeof(void) && method.GetParameters().Length == 0)
            .ToArray();
        if (queueCallbacks.Length == 1) {
            try {
                harmony.Patch(queueCallbacks[0],
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(FilterQueuedSound)),
                    transpiler: transpiler);
                patched++;
            } catch (Exception ex) {
                log.LogError($"Could not patch the PlayOneShot callback: {ex}");
            }
        } else {
            log.LogWarning($"Expected one compatible PlayOneShot callback; " +
                $"found {queueCallbacks.Length}. Crafting audio may remain audible.");
        }

        // patched counts at most four: the three named methods plus the queued callback.
        if (patched == 0) {
            log.LogError("No compatible audio methods could be patched. No audio was changed.");
        } else {
            log.LogInfo($"Ready: patched {patched}/4 audio methods; {catalog.MutedCount} sound(s) blacklisted. Config: {Config.ConfigFilePath}");
        }

        try {
            MethodInfo update = audioManager.GetMethod("Update",
                BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic);
            if (update != null) {
                // Update gets only the transpiler and no prefix, so its sounds never enter History
                // or the log.
                harmony.Patch(update, transpiler: transpiler);
                log.LogInfo($"Live volume control ready: {patched + 1}/5 managed paths.");
            } else {
                log.LogWarning("AudioManager.Update was not found; looping sounds may override mute state.");
            }
        } catch (Exception ex) {
            log.LogError($"Could not install looping-volume hook: {ex}");
        }

        // Failures here are logged instead of thrown, so a broken chat hook leaves the audio
        // patches in place.
        try {
            if (ChatCommand.Install(harmony)) {
                log.LogInfo("Sound menu ready: /sounds (live mute controls and saved sounds).");
            }
        } catch (Exception ex) {
            log.LogError($"Could not install /sounds: {ex}");
        }
    }

    private static bool HasAudioParameters(MethodInfo method) {
        var parameters = method.GetParameters();
        return parameters.Length > 0 && parameters[0].ParameterType == typeof(AudioClip) &&
            parameters.Any(parameter => parameter.Name == "volume" &&
                parameter.ParameterType == typeof(float));
    }

    /// <summary>
    /// Harmony injects __0 as the first argument, which HasAudioParameters requires to be an
    /// AudioClip. The patched method's name becomes the Via label.
    /// </summary>
    private static void FilterSound(AudioClip __0, MethodBase __originalMethod) {
        ApplyFilter(__0, __originalMethod.Name);
    }

    /// <summary>
    /// Harmony fills ___clip from the callback instance's clip field.
    /// </summary>
    private static void FilterQueuedSound(AudioClip ___clip) {
        ApplyFilter(___clip, "PlayOneShot");
    }

    /// <summary>
    /// Only records the decision. A void Harmony prefix never skips the original method, so every
    /// call continues into the patched body.
    /// </summary>
    private static void ApplyFilter(AudioClip clip, string method) {
        // Unity's bool conversion is false for both null and destroyed clips; these are neither
        // recorded nor logged.
        if (!clip) {
            return;
        }
        string name = clip.name;
        bool mute = IsEffectivelyMuted(name);
        History.Add(name, method, mute);
        if (logSounds.Value) {
            bool firstTime;
            // Only the set update is locked; the log write happens outside the lock.
            lock (logLock) {
                firstTime = loggedSounds.Add(name);
            }
            if (firstTime) {
                log.LogInfo($"[Sound] Clip=\"{name}\" Muted={mute} Via={method}");
            }
        }
    }

    /// <summary>
    /// Combines the global switch with the catalog. IsSelectedMuted below ignores the switch and
    /// reports the user's choice alone.
    /// </summary>
    internal static bool IsEffectivelyMuted(string name) {
        return modEnabled.Value && catalog.IsMuted(name);
    }

    internal static bool IsSelectedMuted(string name) {
        return catalog.IsMuted(name);
    }

    internal static string[] SavedNames {
        get { return catalog.SavedNames; }
    }

    internal static bool MutingEnabled {
        get { return modEnabled.Value; }
        set { modEnabled.Value = value; }
    }

    internal static void SetMuted(string name, bool value) {
        SaveCatalog(catalog.WithMute(name, value));
    }

    internal static void RemoveSaved(string name) {
        SaveCatalog(catalog.WithoutSaved(name));
    }

    /// <summary>
    /// Writing savedClips here raises its own SettingChanged, and the saving flag makes that nested
    /// call return at once.
    /// </summary>
    private static void ReloadCatalog() {
        if (saving) {
            return;
        }
        catalog = new SoundCatalog(mutedClips.Value, savedClips.Value);
        saving = true;
        try {
            savedClips.Value = catalog.SavedText;
        } finally {
            saving = false;
        }
        SettingsGeneration++;
        PlaybackVolumes.Refresh();
    }

    /// <summary>
    /// Auto-save is turned off so the two value writes produce a single file save. The catalog
    /// field changes only after Save succeeds. On failure both entries are restored to the previous
    /// text and the exception is rethrown; saving stays true throughout, so none of these writes
    /// triggers a reload.
    /// </summary>
    private static void SaveCatalog(SoundCatalog next) {
        SoundCatalog previous = catalog;
        bool save = configFile.SaveOnConfigSet;
        saving = true;
        try {
            configFile.SaveOnConfigSet = false;
            mutedClips.Value = next.MutedText;
            savedClips.Value = next.SavedText;
            configFile.Save();
            catalog = next;
        } catch {
            mutedClips.Value = previous.MutedText;
            savedClips.Value = previous.SavedText;
            throw;
        } finally {
            configFile.SaveOnConfigSet = save;
            saving = false;
        }
        SettingsGeneration++;
        PlaybackVolumes.Refresh();
    }

    internal static void Warn(string message) {
        log.LogWarning(message);
    }

    internal static void Report(string message) {
        log.LogInfo(message);
    }
}

/// <summary>
/// One recorded play request, built only by RecentSounds and read-only once created.
/// </summary>
internal sealed class SoundEntry {
    internal DateTime Timestamp { get; }
    internal string Name { get; }
    internal string Method { get; }
    internal bool Muted { get; }

    internal SoundEntry(DateTime timestamp, string name, string method, bool muted) {
        Timestamp = timestamp;
        Name = name;
        Method = method;
        Muted = muted;
    }

    public override string ToString() {
        return $"{Timestamp:HH:mm:ss.fff} | Clip=\"{Name}\" Muted={Muted} Via={Method}";
    }
}

/// <summary>
/// Keeps the last 200 play requests; once full, each Add drops the oldest entry first. All access
/// goes through gate because audio calls and the menu may overlap.
/// </summary>
internal sealed class RecentSounds {
    internal const int Capacity = 200;
    private readonly Queue<SoundEntry> entries = new Queue<SoundEntry>(Capacity);
    private readonly object gate = new object();

    internal void Add(string name, string method, bool muted) {
        lock (gate) {
            if (entries.Count == Capacity) {
                entries.Dequeue();
            }
            entries.Enqueue(new SoundEntry(DateTime.Now, name, method, muted));
        }
    }

    /// <summary>
    /// Returns a copy, newest first, so callers can iterate without holding the lock.
    /// </summary>
    internal SoundEntry[] Snapshot() {
        lock (gate) {
            SoundEntry[] result = entries.ToArray();
            Array.Reverse(result);
            return result;
        }
    }

    internal void Clear() {
        lock (gate) {
            entries.Clear();
        }
    }
}

/// <summary>
/// Names are compared ignoring case. Every muted name is also saved: the public constructor unions
/// them, WithMute adds to both, and WithoutSaved removes from both. Instances are never changed;
/// the With methods return new ones.
/// </summary>
internal sealed class SoundCatalog {
    private readonly HashSet<string> muted;
    private readonly HashSet<string> saved;

    internal SoundCatalog(string mutedText, string savedText) {
        muted = Parse(mutedText);
        saved = Parse(savedText);
        saved.UnionWith(muted);
    }

    /// <summary>
    /// Takes ownership of the given sets without copying, so callers must pass fresh sets.
    /// </summary>
    private SoundCatalog(HashSet<string> muted, HashSet<string> saved) {
        this.muted = muted;
        this.saved = saved;
    }

    internal bool IsMuted(string name) {
        return muted.Contains(name);
    }

    internal int MutedCount {
        get { return muted.Count; }
    }

    internal string[] SavedNames {
        get { return Sorted(saved); }
    }

    internal string MutedText {
        get { return string.Join("; ", Sorted(muted)); }
    }

    internal string SavedText {
        get { return string.Join("; ", Sorted(saved)); }
    }

    internal SoundCatalog WithMute(string name, bool value) {
        // Copies rather than edits, so the current catalog stays valid for any reader until Plugin
        // swaps in the result.
        var nextMuted = new HashSet<string>(muted, StringComparer.OrdinalIgnoreCase);
        var nextSaved = new HashSet<string>(saved, StringComparer.OrdinalIgnoreCase);
        // Blank names change nothing. Unmuting keeps the name saved, which is how a muted sound
        // shows up under Saved sounds.
        name = name.Trim();
        if (name.Length > 0) {
            if (value) {
                nextMuted.Add(name);
                nextSaved.Add(name);
            } else {
                nextMuted.Remove(name);
            }
        }
        return new SoundCatalog(nextMuted, nextSaved);
    }

    /// <summary>
    /// Removing from both sets both unmutes the sound and forgets it.
    /// </summary>
    internal SoundCatalog WithoutSaved(string name) {
        var nextMuted = new HashSet<string>(muted, StringComparer.OrdinalIgnoreCase);
        var nextSaved = new HashSet<string>(saved, StringComparer.OrdinalIgnoreCase);
        nextMuted.Remove(name);
        nextSaved.Remove(name);
        return new SoundCatalog(nextMuted, nextSaved);
    }

    /// <summary>
    /// Splits on semicolons, trims, and drops blanks. For example, " A ;; b;a" gives {A, b},
    /// because "a" is a case-insensitive duplicate and the first spelling is kept.
    /// </summary>
    private static HashSet<string> Parse(string text) {
        return new HashSet<string>(
            text.Split(';').Select(name => name.Trim()).Where(name => name.Length > 0),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive order keeps the written config text stable across reloads.
    /// </summary>
    private static string[] Sorted(IEnumerable<string> names) {
        return names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}

internal static class SoundLogCommandText {
    internal static bool Matches(string text) {
        // Null text gives false; surrounding spaces and letter case are ignored.
        return string.Equals(text?.Trim(), "/sounds", StringComparison.OrdinalIgnoreCase);
    }
}

}

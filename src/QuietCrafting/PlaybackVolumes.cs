/*
 * Rewrites a patched method so each call to the AudioSource volume setter goes through SetVolume.
 * SetVolume stores the requested volume for each source, keyed by instance ID, and writes zero
 * while the plugin reports that source's name as muted. Refresh reapplies the stored volumes after
 * mute settings change, so unmuting restores the requested level. Prune drops entries whose source
 * has been destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace QuietCrafting
{
    internal static class PlaybackVolumes
    {
        private static readonly Dictionary<int, TrackedSource> sources = new Dictionary<int, TrackedSource>();
        private sealed class TrackedSource
        {
            internal readonly AudioSource Source;
            internal readonly string ClipName;
            internal float RequestedVolume;
            internal TrackedSource(AudioSource source, string name, float volume)
            { Source = source; ClipName = name; RequestedVolume = volume; }
        }
        private static int writes;
        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo setter = AccessTools.PropertySetter(typeof(AudioSource), nameof(AudioSource.volume));
            MethodInfo replacement = AccessTools.Method(typeof(PlaybackVolumes), nameof(SetVolume));
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // The setter call leaves the source and then the float on the stack, which matches
                // SetVolume's parameters, so a static call can take its place.
                if (instruction.Calls(setter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replaced++;
                }
                yield return instruction;
            }
            // The throw comes only after Harmony has read every instruction, so the patch fails
            // instead of installing a hook that changes nothing.
            if (replaced == 0)
                throw new System.InvalidOperationException("No AudioSource volume setter was found; sound-menu volume hook cannot be installed.");
        }
        private static void SetVolume(AudioSource source, float requestedVolume)
        {
            if (!source) return;
            int id = source.GetInstanceID();
            // A missing, destroyed or mismatched entry is replaced. The name is captured only
            // here, so a later clip change on the same source keeps the first name.
            if (!sources.TryGetValue(id, out TrackedSource tracker) || !tracker.Source || tracker.Source != source)
            {
                string clipName = source.clip ? source.clip.name : source.gameObject.name;
                tracker = new TrackedSource(source, clipName, requestedVolume);
                sources[id] = tracker;
            }
            tracker.RequestedVolume = requestedVolume;
            source.volume = Plugin.IsEffectivelyMuted(tracker.ClipName) ? 0f : requestedVolume;
            if (++writes % 128 == 0) Prune();
        }
        internal static void Refresh()
        {
            foreach (TrackedSource tracker in sources.Values)
                if (tracker.Source) tracker.Source.volume = Plugin.IsEffectivelyMuted(tracker.ClipName)
                    ? 0f : tracker.RequestedVolume;
            Prune();
        }
        private static void Prune()
        {
            // Keys are copied first because removing entries while enumerating the dictionary
            // would throw.
            foreach (int id in sources.Where(pair => !pair.Value.Source).Select(pair => pair.Key).ToArray())
                sources.Remove(id);
        }
    }
}

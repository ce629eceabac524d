using System;
using System.Collections.Generic;

namespace QuietCrafting
{
    // The persisted list is the durable identity. Unknown names are not discarded, so a mod, child
    // object, or translated clip can be muted before it has appeared in the current session.
    internal sealed class ClipBlacklist
    {
        /// <summary>
        /// Case-insensitive, so "woodcuttingtable2" and "WoodcuttingTable2" count as one entry and
        /// a duplicate entry collapses.
        /// </summary>
        private readonly HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal ClipBlacklist(string text)
        {
            // Null and empty text give an empty list; separators with blank or whitespace-only
            // entries between them are ignored.
            foreach (var item in (text ?? string.Empty).Split(';'))
            {
                string trimmed = item.Trim();
                if (trimmed.Length != 0) names.Add(trimmed);
            }
        }
        internal int Count { get { return names.Count; } }
        internal bool Contains(string name) { return name != null && names.Contains(name); }
        /// <summary>
        /// Order, case and spacing don't matter: "A; B" equals "b;a".
        /// </summary>
        internal bool SetEquals(ClipBlacklist other) { return names.SetEquals(other.names); }
    }

    internal static class DefaultSettings
    {
        internal const string MutedClips = "WoodcuttingTable2; ElvenCraftingTable1";
        internal const int Revision = 1;
        private const string LegacyPreset = "CraftingTable1; ElvenCraftingTable1";
        // Only replace the exact legacy default. Any edited list belongs to the player.
        internal static string UpgradePreset(string current, int revision)
        {
            // Revision bounds the upgrade: once the stored revision reaches Revision, even a list
            // equal to the legacy preset is kept as the player left it.
            return revision < Revision && new ClipBlacklist(current).SetEquals(new ClipBlacklist(LegacyPreset))
                ? MutedClips
                : current;
        }
    }
}

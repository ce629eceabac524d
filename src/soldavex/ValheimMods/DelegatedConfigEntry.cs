/*
 * Wraps a BepInEx ConfigEntry so that Value reads and writes it, and, from the moment ConfigEntry
 * is assigned, passes each of its SettingChanged events to the handler given at construction.
 */
using BepInEx.Configuration;
using System;

namespace soldavex.ValheimMods
{
    /// <summary>A settings entry that hands its changes to the given handler.</summary>
    public class DelegatedConfigEntry<T>
    {
        private readonly Action<object, EventArgs> changed;
        private ConfigEntry<T> entry;

        public DelegatedConfigEntry(Action<object, EventArgs> changed, bool unused)
        {
            this.changed = changed;
        }

        public ConfigEntry<T> ConfigEntry
        {
            get => entry;
            set
            {
                entry = value;
                if (changed != null) entry.SettingChanged += (sender, args) => changed(sender, args);
            }
        }

        /// <summary>
        /// ConfigEntry must be assigned before Value is used, since both accessors go straight to
        /// it.
        /// </summary>
        public T Value
        {
            get => entry.Value;
            set => entry.Value = value;
        }
    }
}

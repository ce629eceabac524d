/*
 * Sets the volume of crafting, building, production and destruction sounds in Valheim by patching
 * game methods with Harmony and scaling each matched AudioSource by a 0–100 config value divided
 * by 100. Awake stores the instance, creates the logger, applies the patches in the assembly and
 * then runs ConfigureMod, which binds the config entries the patches read. Looping sounds are set
 * directly on each update in the Windmill, Smelter and CraftingStation patches. One-shot effects
 * are caught after ZSFX.Play and classified by name through two lookup tables. A counter shared by
 * the WearNTear.Destroy prefix and the ZSFX postfix limits how many metal-blocked sounds get the
 * destruction volume, and a console command starting with the mod name reloads the config or sets
 * the log level.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;

namespace soldavex.ValheimMods
{
    [BepInPlugin("soldavex.valheim_mod.quietcrafting", "QuietCrafting", "0.1.1")]
    [BepInProcess("valheim.exe")]
    public class QuietCrafting : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; the static console patch uses it to reach the instance's Config and
        /// ConfigureMod.
        /// </summary>
        private static QuietCrafting _modInstance;
        private Harmony harmony;
        public static Logging Log;

        private static string Mod = "QuietCrafting";
        /// <summary>
        /// Lower-cased mod name, compared against the lower-cased console text so the command
        /// prefix matches in any letter case, e.g. "QuietCrafting config".
        /// </summary>
        private static string LcMod = Mod.ToLower();

        /// <summary>
        /// Each volume entry holds a value from 0 to 100; the patches divide it by 100 to get an
        /// AudioSource volume, so 80 becomes 0.8 and 0 mutes.
        /// </summary>
        public static DelegatedConfigEntry<int> fabricatorVolume = null;
        public static DelegatedConfigEntry<int> producerVolume = null;
        public static DelegatedConfigEntry<int> builderVolume = null;
        public static DelegatedConfigEntry<int> crafterVolume = null;
        public static DelegatedConfigEntry<int> destructionVolume = null;
        public static DelegatedConfigEntry<int> windmillVolume = null;
        public static DelegatedConfigEntry<int> cauldronVolume = null;
        public static DelegatedConfigEntry<int> ovendoorVolume = null;

        /// <summary>
        /// Copied into Log.LogLevel and kept in 1..5 by the config range and by the loglevel
        /// console command; level 5 enables the Trace output in the patches.
        /// </summary>
        public static DelegatedConfigEntry<int> debugLevel = null;

        /// <summary>
        /// Each category maps to one volume entry in the ZSFX postfix, except UNKNOWN, which
        /// triggers a lookup of the root effect, and WINDMILL and CAULDRON, which that postfix
        /// leaves unchanged.
        /// </summary>
        private enum SFX_Type : ushort { UNKNOWN, FABRICATION, BUILDING, PRODUCTION, CRAFTING, DESTRUCTION, WINDMILL, CAULDRON, OVEN, DESTRUCTION_CONDITIONAL };

        /// <summary>
        /// Smelter m_name tokens whose AudioSources the Smelter patch sets to the fabricator
        /// volume; a station with any other m_name is left alone.
        /// </summary>
        private static readonly HashSet<string> fabricators = new HashSet<string>() { "$piece_spinningwheel", "$piece_windmill", "$piece_charcoalkiln", "$piece_blastfurnace", "$piece_smelter" };
        /// <summary>
        /// Number of DESTRUCTION_CONDITIONAL sounds still to be adjusted; set to 2 when an iron
        /// piece is destroyed and decremented only while positive, so it never drops below zero.
        /// </summary>
        private static int adjustConditionally = 0;

        /// <summary>
        /// Keyed by the exact GameObject name of a playing ZSFX, including the "(Clone)" suffix of
        /// instantiated prefabs; "sfx" and "SFX" are generic names whose category comes from
        /// adjustedFx instead.
        /// </summary>
        private static readonly Dictionary<string, SFX_Type> adjustedSfx = new Dictionary<string, SFX_Type>() {
            { "sfx", SFX_Type.UNKNOWN},
            { "SFX", SFX_Type.UNKNOWN},

            // Sound:
            { "sfx_smelter_produce(Clone)", SFX_Type.PRODUCTION },
            { "sfx_kiln_produce(Clone)", SFX_Type.PRODUCTION },
            { "sfx_mill_produce(Clone)", SFX_Type.PRODUCTION },
            { "sfx_oven_done(Clone)", SFX_Type.PRODUCTION },

            { "sfx_oven_open(Clone)", SFX_Type.OVEN },
            { "sfx_oven_close(Clone)", SFX_Type.OVEN },

            { "sfx_gui_repairitem_workbench(Clone)", SFX_Type.CRAFTING },
            { "sfx_gui_repairitem_forge(Clone)", SFX_Type.CRAFTING },
            { "sfx_gui_craftitem_workbench(Clone)", SFX_Type.CRAFTING },
            { "sfx_gui_craftitem_forge(Clone)", SFX_Type.CRAFTING },
            { "sfx_gui_craftitem_workbench_end(Clone)", SFX_Type.CRAFTING },
            { "sfx_gui_craftitem_forge_end(Clone)", SFX_Type.CRAFTING },

            { "sfx_build_hammer_wood(Clone)", SFX_Type.BUILDING },
            { "sfx_build_hammer_stone(Clone)", SFX_Type.BUILDING },
            { "sfx_build_hammer_metal(Clone)", SFX_Type.BUILDING },
            { "sfx_build_hammer_crystal(Clone)", SFX_Type.BUILDING },

            { "sfx_wood_destroyed(Clone)", SFX_Type.DESTRUCTION },
            { "sfx_stone_destroyed(Clone)", SFX_Type.DESTRUCTION },

            { "sfx_metal_blocked_overlay", SFX_Type.DESTRUCTION_CONDITIONAL },
            { "sfx_metal_blocked(Clone)", SFX_Type.DESTRUCTION_CONDITIONAL },

            // Particle Effects:
            { "fx_crystal_destruction(Clone)", SFX_Type.DESTRUCTION },
            };

        /// <summary>
        /// Consulted only for generic sfx names, keyed by the name of the root GameObject of the
        /// playing sound. The crystal destruction effect maps to BUILDING here but to DESTRUCTION
        /// in adjustedSfx, so its volume depends on which name matched.
        /// </summary>
        private static readonly Dictionary<string, SFX_Type> adjustedFx = new Dictionary<string, SFX_Type>() {
            // Particle Effects:
            { "fx_sw_produce(Clone)", SFX_Type.PRODUCTION },
            { "fx_crystal_destruction(Clone)", SFX_Type.BUILDING },
            { "fx_blastfurnace_blast(Clone)", SFX_Type.FABRICATION },
            };

        private static bool doOnce = false;

        private static KeyCode[] keyModifiers = new KeyCode[] { KeyCode.LeftAlt };

        [HarmonyPatch(typeof(Windmill), "UpdateAudio")]
        public static class Windmill_UpdateAudio_Patch
        {
            /// <summary>
            /// Runs before the original UpdateAudio on every call and sets each loop source to the
            /// windmill volume, so a config change is applied on the next update.
            /// </summary>
            private static void Prefix(Windmill __instance, float dt)
            {                
                foreach (AudioSource a in __instance.m_sfxLoops) {
                    if (Log.LogLevel >= 5) Log.Trace("Windmill UpdateAudio prefix "+a.name);                        
                    a.volume = (float)windmillVolume.Value/100;
                }
            }
        }

        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        public static class Smelter_UpdateSmelter_Patch
        {
            /// <summary>
            /// Runs after every UpdateSmelter and, for the listed stations only, sets every
            /// AudioSource found beneath the station to the fabricator volume.
            /// </summary>
            private static void Postfix(Smelter __instance)
            {
                if (fabricators.Contains(__instance.m_name))
                {
                    AudioSource[] audios = __instance.gameObject.GetComponentsInChildren<AudioSource>();
                    foreach (AudioSource a in audios)
                    {
                        if (a!=null) {
                            a.volume = (float)(fabricatorVolume.Value)/100;
                            if (Log.LogLevel >= 5) Log.Trace("Smelter UpdateSmelter postfix "+__instance.m_name+" audio source "+a.name);
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ZSFX), "Play")]
        public static class ZSFX_Play_Patch
        {
            /// <summary>
            /// Harmony fills ___m_audioSource from the private m_audioSource field of the ZSFX;
            /// being a postfix, the volume is set on the source after Play has run.
            /// </summary>
            private static void Postfix(ZSFX __instance, AudioSource ___m_audioSource)
            {
                bool play = false;

                Log.Debug("ZSFX: " + __instance.name);

                // Names not in adjustedSfx are left untouched.
                if (adjustedSfx.TryGetValue(__instance.name, out SFX_Type sfxValue))
                {
                    switch (sfxValue)
                    {
                        case SFX_Type.UNKNOWN: // generic name, look up the root effect
                            // transform.root is the topmost ancestor, e.g. a root named
                            // "fx_sw_produce(Clone)" selects PRODUCTION. If the root is missing or
                            // its name is not in adjustedFx, play stays false and the volume is
                            // not changed.
                            GameObject parent = __instance.gameObject.transform?.root?.gameObject;
                            if (parent != null && adjustedFx.ContainsKey(parent.name))
                            {
                                if (Log.LogLevel >= 5) Log.Trace("ZSFX Play postfix audio " + ___m_audioSource.name + " for parent effect " + parent.name);
                                sfxValue = adjustedFx[parent.name];
                                play = true;
                            }
                            else
                            {
                                if (Log.LogLevel >= 5) Log.Trace("ZSFX Play postfix generic SFX root FX not found in dictionary: " + parent?.name);
                            }
                            break;

                        case SFX_Type.DESTRUCTION_CONDITIONAL:
                            // Adjusted only while the counter set by the WearNTear.Destroy patch
                            // is positive. Trace: counter 2, first metal-blocked sound leaves 1,
                            // second leaves 0, a third keeps its own volume.
                            if (adjustConditionally > 0)
                            {
                                adjustConditionally--;
                                play = true;
                                if (Log.LogLevel >= 5) Log.Trace($"ZSFX Play postfix conditional audio {___m_audioSource?.name} condition depth {adjustConditionally}");
                            }
                            break;

                        default:
                            if (Log.LogLevel >= 5) Log.Trace("ZSFX Play postfix audio " + ___m_audioSource?.name);
                            play = true;
                            break;
                    }

                    // adjust found sfx list
                    if (play)
                    {
                        // sfxValue is either the adjustedSfx category or, for generic names, the
                        // category taken from adjustedFx.
                        switch (sfxValue)
                        {
                            // Windmill and cauldron volumes are set by their own patches, so
                            // nothing is done for these categories here.
                            case SFX_Type.WINDMILL:
                            case SFX_Type.CAULDRON:
                                break;

                            case SFX_Type.PRODUCTION: 
                                ___m_audioSource.volume = (float)(producerVolume.Value)/100;
                                break;
                                
                            case SFX_Type.FABRICATION: 
                                ___m_audioSource.volume = (float)(fabricatorVolume.Value)/100;
                                break;

                            case SFX_Type.BUILDING: 
                                ___m_audioSource.volume = (float)(builderVolume.Value)/100;
                                break;

                            case SFX_Type.DESTRUCTION_CONDITIONAL:
                            case SFX_Type.DESTRUCTION: 
                                ___m_audioSource.volume = (float)(destructionVolume.Value)/100;
                                break;

                            case SFX_Type.CRAFTING: 
                                ___m_audioSource.volume = (float)(crafterVolume.Value)/100;
                                break;

                            case SFX_Type.OVEN: 
                                ___m_audioSource.volume = (float)(ovendoorVolume.Value)/100;
                                break;
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "FixedUpdate")]
        public static class CraftingStation_FixedUpdate_Patch
        {
            /// <summary>
            /// Runs before every FixedUpdate; only the cauldron is handled, and only the first
            /// AudioSource found under it. The forge and any other station keep their sound
            /// unchanged.
            /// </summary>
            private static void Prefix(CraftingStation __instance)
            {
                AudioSource a = null;
                switch (__instance.m_name) {
                    case "$piece_forge":
                        break;

                    case "$piece_cauldron":
                        a = __instance.GetComponentInChildren<AudioSource>();
                        if (a != null) { a.volume = (float)(cauldronVolume.Value)/100; }
                        break;
                }
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        public static class WearNTear_Destroy_Patch
        {
            private static void Prefix(WearNTear __instance)
            {
                // The counter is set before the original Destroy runs, and only for pieces whose
                // object name starts with "iron"; other pieces leave any remaining count as it is.
                if (__instance.name.StartsWith("iron"))
                {
                    // Smash
                    // sfx_metal_blocked_overlay, sfx_metal_blocked_overlay, sfx_sw_bed_destroyed_impact
                    // Magic Hammer
                    // sfx_metal_blocked(Clone), sfx_sw_bed_destroyed_impact
                    // Said "conditional" effects only need to be changed twice

                    adjustConditionally = 2;
                }
            }
        }

        [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
        private static class Try_Run_Command_Patch
        {
            /// <summary>
            /// text is passed by ref so the prefix can blank the command after handling it.
            /// </summary>
            private static void Prefix(ref string text)
            {
                if (text == null) return;

                string lcommand = text.ToLower();

                if (lcommand.StartsWith(LcMod))
                {
                    // Example: "quietcrafting loglevel=4" gives "loglevel=4". Whatever single
                    // character follows the prefix is skipped, and a bare "quietcrafting" gives an
                    // empty string.
                    string lparameters = lcommand.Length > LcMod.Length ? lcommand.Substring(LcMod.Length + 1).Trim() : ""; // +1 for a space delimiter

                    Log.Debug(Mod + " Configuration command: "+lparameters); // logfile debug
                    
                    if (lparameters.Equals("config")) // targeted reload
                    {
                        // Reloading first means ConfigureMod binds against the values just read
                        // from disk.
                        _modInstance.Config.Reload();
                        _modInstance.ConfigureMod();
                    }

                    else
                    {
                        // Splits at the first '=' only, so "loglevel=4" yields key "loglevel" and
                        // value "4"; input without a value yields one token and is ignored.
                        string[] tokens = lparameters.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length==2) {
                            string value = tokens[1].Trim();
                            string key = tokens[0].Trim();

                            // Only the loglevel key is recognized; a parsed 9 is stored as 5 and 0
                            // as 1, and a non-numeric value is ignored.
                            if (key == "loglevel" && int.TryParse(value, out int level)) debugLevel.Value = Utils.Guardrails(level,1,5);
                        }
                    }

                    // Any text starting with the mod name is consumed here, whether or not a
                    // subcommand matched.
                    text = "";
                }
            }
        }

        private void Awake()
        {
            // The instance and logger are set before patching because the patches use Log and
            // _modInstance.
            _modInstance = this;
            Log = Logging.GetLogger(3,Mod);

            harmony = new Harmony(Info.Metadata.GUID);
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            // Creates the config entries whose Value the patches read.
            ConfigureMod();
            Log.Info("Awake");
        }

        private void ConfigureMod() {
            const string fabricationSection = "Fabrication",
                         craftSection = "Crafting",
                         constructionSection = "Construction",
                         miscSection = "Misc",
                         utilitySection = "Utility";

            // Set up with this plugin's Config before any entry is bound.
            ServerConfiguration.Instance.Setup(Config, this);

            // ChangeLog is handed to the log level entry; the volume entries get null and are read
            // through Value each time a patch runs.
            debugLevel = new DelegatedConfigEntry<int>(new Action<object, EventArgs>(ChangeLog),false);
            debugLevel.ConfigEntry =
                Config.Bind(utilitySection, "LogLevel", 3,
                    new ConfigDescription($"Controls the level of information contained in the log",
                              new AcceptableValueRange<int>(1, 5)));
            Log.LogLevel = debugLevel.Value; // initial value

            fabricatorVolume = new DelegatedConfigEntry<int>(null,false);
            fabricatorVolume.ConfigEntry =
                Config.Bind(fabricationSection, "Fabricator Volume", 80,
                    new ConfigDescription($"The volume level of an active 'fabrication' device, e.g. Windmill, Spinning Wheel, Smelter, Blast Furnace, Charcoal Kiln. From 0 (off) to 100. Default is 80",
                              new AcceptableValueRange<int>(0, 100)));

            producerVolume = new DelegatedConfigEntry<int>(null,false);
            producerVolume.ConfigEntry =
                Config.Bind(fabricationSection, "Producer Volume", 80,
                    new ConfigDescription($"The volume level of the sound when a 'fabricator' produces an item, e.g. Barley Flour, Linen Thread, Coal, and all metals. From 0 (off) to 100. Default is 80",
                              new AcceptableValueRange<int>(0, 100)));

            builderVolume = new DelegatedConfigEntry<int>(null,false);
            builderVolume.ConfigEntry =
                Config.Bind(constructionSection, "Builder Volume", 80,
                    new ConfigDescription($"The volume level of the sound when placing a wood, stone, crystal or metal piece. From 0 (off) to 100. Default is 80",
                              new AcceptableValueRange<int>(0, 100)));

            destructionVolume = new DelegatedConfigEntry<int>(null,false);
            destructionVolume.ConfigEntry =
                Config.Bind(constructionSection, "Destruction Volume", 80,
                    new ConfigDescription($"The volume level of the sound when destroying a wood, stone, crystal or metal piece. From 0 (off) to 100. Default is 80",
                              new AcceptableValueRange<int>(0, 100)));

            crafterVolume = new DelegatedConfigEntry<int>(null,false);
            crafterVolume.ConfigEntry =
                Config.Bind(craftSection, "Hammer Volume", 80,
                    new ConfigDescription($"The volume level of the hammer when crafting or repairing at a workbench. From 0 (off) to 100. Default is 80",
                              new AcceptableValueRange<int>(0, 100)));

            windmillVolume = new DelegatedConfigEntry<int>(null,false);
            windmillVolume.ConfigEntry =
                Config.Bind(miscSection, "Windmill Volume", 80,
                    new ConfigDescription($"The 'everyday' volume level of windmill while it's not actively grinding flour. From 0 (off) to 100. Default is 80",
                              new AcceptableValueRange<int>(0, 100)));

            cauldronVolume = new DelegatedConfigEntry<int>(null,false);
            cauldronVolume.ConfigEntry =
                Config.Bind(miscSection, "Cauldron Volume", 80,
                    new ConfigDescription($"The 'everyday' volume level of the cauldron while it's bubbling. From 0 (off) to 100. Default is 80",
                              new AcceptableValueRange<int>(0, 100)));

            ovendoorVolume = new DelegatedConfigEntry<int>(null,false);
            ovendoorVolume.ConfigEntry =
                Config.Bind(miscSection, "Oven Door Volume", 80,
                    new ConfigDescription($"The volume level of oven doors opening and closing. From 0 (off) to 100. Default is 80",
                              new AcceptableValueRange<int>(0, 100)));
            
        }

        /// <summary>
        /// Casts the event arguments to SettingChangedEventArgs to log the changed key and value,
        /// then copies debugLevel into Log.LogLevel.
        /// </summary>
        private static void ChangeLog(object s, EventArgs e) {
            var setting = e as SettingChangedEventArgs;
            Log.Debug($"ChangeLog {setting.ChangedSetting.Definition.Key} to {setting.ChangedSetting.BoxedValue}");

            Log.LogLevel = debugLevel.Value; // new log level
        }

        void OnDestroy()
        {
            // Removes only the patches registered under the Harmony id, the plugin GUID given in
            // Awake.
            harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>
        /// Returns the instance stored in Awake, or null before Awake has run.
        /// </summary>
        public static QuietCrafting GetInstance()
        {
            return _modInstance;
        }
    }
}

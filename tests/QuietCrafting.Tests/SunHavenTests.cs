/*
 * Tests the muting plugin end to end. Sounds are played through AudioManager methods invoked by
 * reflection, settings change through the plugin's config entries, and the menu is worked by
 * invoking button click events, with a frame run after each play and click. Results are read from
 * source volumes, the settings file, captured console text and the active UI objects found by
 * name. History is static, and the objects, patches, console and working directory belong to the
 * whole process, so Start resets them before each test.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using QFSW.QC;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Wish;
using Xunit;

namespace QuietCrafting.Tests
{
    public class SunHavenTests
    {
        private AudioManager audio;
        private Wish.Player player;
        private QuantumConsole console;
        private Plugin plugin;
        private string log;

        /// <summary>
        /// Clears the last test's world, then starts the game's parts and the plugin as BepInEx
        /// does, in a fresh working directory holding the given settings file.
        /// </summary>
        private void Start(string settings = null)
        {
            // Button and Rows scan every object, so anything left over from the previous test
            // would match too.
            foreach (GameObject old in Resources.FindObjectsOfTypeAll<GameObject>()) UnityEngine.Object.Destroy(old);
            new Harmony(Plugin.PluginId).UnpatchAll(Plugin.PluginId);
            Plugin.History.Clear();
            // ConfigPath is relative, so a fresh directory keeps an earlier test's settings file
            // from being read.
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
            if (settings != null)
            {
                Directory.CreateDirectory("BepInEx/config");
                // The file is written before the plugin exists, so the plugin starts with these
                // settings. With none given, the plugin writes its defaults, which the first test
                // reads.
                File.WriteAllText(ConfigPath, settings);
            }
            var game = new GameObject("Game");
            audio = game.AddComponent<AudioManager>();
            Wish.Player.Instance = player = game.AddComponent<Wish.Player>();
            console = game.AddComponent<QuantumConsole>();
            // The plugin is added inside Capture, so whatever it prints while being added lands in
            // log.
            log = Capture(() => plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>());
        }

        private static string ConfigPath => "BepInEx/config/local.sunhaven.quietcrafting.cfg";

        /// <summary>
        /// Returns everything written to the console while action runs. The finally block puts the
        /// old writer back even when action throws.
        /// </summary>
        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(console); }
            return writer.ToString();
        }

        private AudioSource Play(string clip, string method = "PlayAudioInternal", float volume = 0.5f)
        {
            // Looking the method up by name lets one theory cover each play path. Last, rather
            // than Single, allows a clip name that played more than once in a test.
            typeof(AudioManager).GetMethod(method).Invoke(audio, new object[] { new AudioClip(clip), volume });
            MonoBehaviour.RunFrame();
            return Resources.FindObjectsOfTypeAll<AudioSource>().Last(source => source.clip.name == clip);
        }

        /// <summary>
        /// Setting BoxedValue on a BepInEx config entry raises its change event, so the tests see
        /// the plugin react to a setting at once.
        /// </summary>
        private void Set(string section, string key, object value) => plugin.Config[section, key].BoxedValue = value;
        private object Get(string section, string key) => plugin.Config[section, key].BoxedValue;

        /// <summary>
        /// The console answers null when the plugin took the command, and a "Command not found"
        /// text otherwise.
        /// </summary>
        private void OpenMenu() => Assert.Null(console.InvokeCommand("/sounds"));

        /// <summary>
        /// Only buttons active in the hierarchy count, so a hidden tab's button with the same name
        /// is ignored. Single fails the test when none or several match.
        /// </summary>
        private static Button Button(string name) =>
            Resources.FindObjectsOfTypeAll<Button>().Single(button => button.name == name && button.gameObject.activeInHierarchy);

        private static void Click(string name)
        {
            Button(name).onClick.Invoke();
            MonoBehaviour.RunFrame();
        }

        private static string Icon(string button) => Button(button).transform.Find("Icon").GetComponent<Image>().sprite.name;

        private static string[] Rows() => Resources.FindObjectsOfTypeAll<RectTransform>()
            .Where(row => row.name.StartsWith("Row ") && row.gameObject.activeInHierarchy)
            .Select(row => row.Find("Name").GetComponent<TextMeshProUGUI>().text).ToArray();

        [Fact]
        public void StartBindsTheSettingsAndPatchesEveryAudioPath()
        {
            Start();
            // The two blacklisted sounds are the two default MutedClips names checked below;
            // SavedClips holds the same names, sorted.
            Assert.Contains("Ready: patched 4/4 audio methods; 2 sound(s) blacklisted.", log);
            Assert.Contains("Live volume control ready: 5/5 managed paths.", log);
            Assert.Contains("Sound menu ready", log);
            string file = File.ReadAllText(ConfigPath);
            foreach (string line in new[] { "[General]", "Enabled = true", "DefaultsRevision = 1", "[Sounds]",
                "MutedClips = WoodcuttingTable2; ElvenCraftingTable1", "SavedClips = ElvenCraftingTable1; WoodcuttingTable2",
                "[Diagnostics]", "LogSounds = false" })
                Assert.Contains(line, file);
        }

        [Theory]
        [InlineData("PlayAudioInternal")]
        [InlineData("PlayAudioImmediate")]
        [InlineData("PlayAudioDontDestroy")]
        [InlineData("PlayOneShot")]
        public void NamedClipsPlaySilentlyThroughEachPathWhileEnabled(string method)
        {
            Start();
            // Matching ignores case. Hoe, which is not muted, keeps the volume it was played at,
            // and so does a muted clip once Enabled is off.
            Assert.Equal(0f, Play("woodcuttingTABLE2", method).volume);
            Assert.Equal(0.5f, Play("Hoe", method).volume);
            Set("General", "Enabled", false);
            Assert.Equal(0.5f, Play("WoodcuttingTable2", method).volume);
        }

        [Fact]
        public void LoopsStaySilentWhileMutedAndGetTheirVolumeBack()
        {
            Start();
            // The muted loop sits at zero after one frame. It gets its requested 0.8 back on the
            // frame after its name leaves MutedClips.
            AudioSource loop = audio.PlayLoop(new AudioClip("ElvenCraftingTable1"), 0.8f);
            MonoBehaviour.RunFrame();
            Assert.Equal(0f, loop.volume);
            Set("Sounds", "MutedClips", "WoodcuttingTable2");
            MonoBehaviour.RunFrame();
            Assert.Equal(0.8f, loop.volume);
        }

        [Fact]
        public void LiveSettingChangesReachPlayingSourcesAndNormaliseSavedClips()
        {
            Start();
            AudioSource source = Play("WoodcuttingTable2");
            // No frame is run after these Sets, so changes reach an already playing source at
            // once. Setting MutedClips to "c" unmutes WoodcuttingTable2.
            Set("General", "Enabled", false);
            Assert.Equal(0.5f, source.volume);
            Set("General", "Enabled", true);
            Assert.Equal(0f, source.volume);
            Set("Sounds", "MutedClips", "c");
            Assert.Equal(0.5f, source.volume);
            // Saved names are sorted without regard to case, with the muted "c" added: "b; A"
            // becomes "A; b; c", both in memory and in the file.
            Set("Sounds", "SavedClips", "b; A");
            Assert.Equal("A; b; c", Get("Sounds", "SavedClips"));
            Assert.Contains("SavedClips = A; b; c", File.ReadAllText(ConfigPath));
        }

        /// <summary>
        /// Only the old default at revision 0, in any case or spacing, becomes the new default.
        /// Another list, or revision 1, keeps what the file says. In every case here the revision
        /// ends at 1.
        /// </summary>
        [Theory]
        [InlineData("CraftingTable1; ElvenCraftingTable1", 0, "WoodcuttingTable2; ElvenCraftingTable1")]
        [InlineData("elvencraftingtable1;craftingtable1", 0, "WoodcuttingTable2; ElvenCraftingTable1")]
        [InlineData("CraftingTable1", 0, "CraftingTable1")]
        [InlineData("CraftingTable1; ElvenCraftingTable1", 1, "CraftingTable1; ElvenCraftingTable1")]
        public void OnlyTheUntouchedOldPresetIsUpgraded(string muted, int revision, string expected)
        {
            Start($"[General]\nDefaultsRevision = {revision}\n[Sounds]\nMutedClips = {muted}\n");
            Assert.Equal(expected, Get("Sounds", "MutedClips"));
            Assert.Equal(1, Get("General", "DefaultsRevision"));
        }

        [Fact]
        public void TheSoundLogListsEachClipOnceUntilLoggingIsToggled()
        {
            Start();
            Set("Diagnostics", "LogSounds", true);
            // Hoe is played through two methods but logged once, with the first method. The muted
            // clip is logged with Muted=True.
            string first = Capture(() => { Play("Hoe"); Play("Hoe", "PlayOneShot"); Play("WoodcuttingTable2"); });
            Assert.Single(first.Split('\n'), line => line.Contains("[Sound] Clip=\"Hoe\" Muted=False Via=PlayAudioInternal"));
            Assert.DoesNotContain("Via=PlayOneShot", first);
            Assert.Contains("[Sound] Clip=\"WoodcuttingTable2\" Muted=True Via=PlayAudioInternal", first);
            // Nothing prints while logging is off. Turning it on again starts over, so Hoe is
            // listed again, this time via PlayOneShot.
            Set("Diagnostics", "LogSounds", false);
            Assert.Equal("", Capture(() => Play("Rake")));
            Set("Diagnostics", "LogSounds", true);
            Assert.Contains("[Sound] Clip=\"Hoe\" Muted=False Via=PlayOneShot", Capture(() => Play("Hoe", "PlayOneShot")));
        }

        [Fact]
        public void HistoryKeepsTheLast200SoundsNewestFirst()
        {
            Start();
            // 205 sounds are played, Sound0 to Sound204, and the newest 200 stay: Sound204 is at
            // index 0 and Sound5 at 199, so Sound0 to Sound4 are dropped.
            for (int index = 0; index < 205; index++) audio.PlayOneShot(new AudioClip("Sound" + index), 1f);
            MonoBehaviour.RunFrame();
            SoundEntry[] entries = Plugin.History.Snapshot();
            Assert.Equal(200, entries.Length);
            Assert.Equal(("Sound204", "PlayOneShot"), (entries[0].Name, entries[0].Method));
            Assert.Equal("Sound5", entries[199].Name);
        }

        [Fact]
        public void TheSoundsCommandOpensTheMenuAndOtherCommandsReachTheConsole()
        {
            Start();
            // Other commands, and /sounds with an argument, come back not found and leave the
            // console open with no Canvas made. "  /SOUNDS " is trimmed and matched regardless of
            // case; it closes the console and makes one overlay Canvas.
            Assert.Equal("Command not found: 'help'", console.InvokeCommand("help"));
            Assert.Equal("Command not found: '/sounds now'", console.InvokeCommand("/sounds now"));
            Assert.True(console.IsActive);
            Assert.Empty(Resources.FindObjectsOfTypeAll<Canvas>());
            Assert.Null(console.InvokeCommand("  /SOUNDS "));
            Assert.False(console.IsActive);
            Assert.Equal(RenderMode.ScreenSpaceOverlay, Resources.FindObjectsOfTypeAll<Canvas>().Single().renderMode);
        }

        [Fact]
        public void TheRecentTabFollowsNewSoundsUntilPausedAndCopiesOrClearsThem()
        {
            Start();
            Play("Hoe");
            OpenMenu();
            Play("Rake", "PlayOneShot");
            // Substring(15) skips each row's first 15 characters. Rows are newest first, and Rake,
            // played after the menu opened, shows without any click.
            Assert.Equal(new[] { "Clip=\"Rake\" Muted=False Via=PlayOneShot", "Clip=\"Hoe\" Muted=False Via=PlayAudioInternal" },
                Rows().Select(row => row.Substring(15)));
            // While paused, Axe is not shown. Copy then takes the shown rows, which are the
            // History without its newest entry, joined by newlines.
            Click("Pause");
            Play("Axe");
            Assert.Equal(2, Rows().Length);
            Click("Copy");
            Assert.Equal(string.Join("\n", Plugin.History.Snapshot().Skip(1)), GUIUtility.systemCopyBuffer);
            // Play follows new sounds again and brings Axe to the top. Clear empties both the rows
            // and History.
            Click("Play");
            Assert.Contains("Axe", Rows()[0]);
            Click("Clear");
            Assert.Empty(Rows());
            Assert.Empty(Plugin.History.Snapshot());
        }

        [Fact]
        public void TheSavedTabRemovesANameFromBothLists()
        {
            Start();
            OpenMenu();
            Click("Saved");
            Assert.Equal(new[] { "ElvenCraftingTable1", "WoodcuttingTable2" }, Rows());
            // Remove 1 takes the first row's name out of MutedClips as well as SavedClips.
            Click("Remove 1");
            Assert.Equal(new[] { "WoodcuttingTable2" }, Rows());
            Assert.Equal("WoodcuttingTable2", Get("Sounds", "MutedClips"));
            Assert.Equal("WoodcuttingTable2", Get("Sounds", "SavedClips"));
        }

        [Fact]
        public void TheMuteToggleSavesBothListsAndSilencesPlayingSources()
        {
            Start();
            AudioSource hoe = Play("Hoe");
            // With muting off, marking Hoe saves it, sorted, into both lists and shows the Check
            // icon, yet the playing source stays at 0.5.
            Set("General", "Enabled", false);
            OpenMenu();
            Click("Mute 1");
            Assert.Equal("Check", Icon("Mute 1").Replace("QuietCrafting.", ""));
            Assert.Equal(0.5f, hoe.volume);
            string file = File.ReadAllText(ConfigPath);
            Assert.Contains("MutedClips = ElvenCraftingTable1; Hoe; WoodcuttingTable2", file);
            Assert.Contains("SavedClips = ElvenCraftingTable1; Hoe; WoodcuttingTable2", file);
            // Turning muting on silences the playing Hoe. Unmuting brings back 0.5 and the Off
            // icon but leaves Hoe in SavedClips.
            Click("Muting");
            Assert.Equal(0f, hoe.volume);
            Click("Mute 1");
            Assert.Equal(0.5f, hoe.volume);
            Assert.Equal("QuietCrafting.Off", Icon("Mute 1"));
            Assert.Equal("ElvenCraftingTable1; Hoe; WoodcuttingTable2", Get("Sounds", "SavedClips"));
        }

        [Fact]
        public void AFailedSaveKeepsTheOldListsAndIsReported()
        {
            Start();
            Play("Hoe");
            OpenMenu();
            // A directory at the settings path makes the save fail. The failure is reported, and
            // the lists, icon and volume stay as they were.
            File.Delete(ConfigPath);
            Directory.CreateDirectory(ConfigPath);
            string output = Capture(() => Click("Mute 1"));
            Assert.Contains("Could not save sound settings", output);
            Assert.Equal("ElvenCraftingTable1; WoodcuttingTable2", Get("Sounds", "MutedClips"));
            Assert.Equal("QuietCrafting.Off", Icon("Mute 1"));
            Assert.Equal(0.5f, Play("Hoe").volume);
        }

        [Fact]
        public void TheMasterSwitchFlipsMutingAndItsLamp()
        {
            Start();
            OpenMenu();
            // The Lamp sprite follows the Enabled setting, which Muting flips.
            Image lamp = Resources.FindObjectsOfTypeAll<Image>().Single(image => image.name == "Lamp");
            Assert.Equal("QuietCrafting.Enabled indicator", lamp.sprite.name);
            Click("Muting");
            Assert.False((bool)Get("General", "Enabled"));
            Assert.Equal("QuietCrafting.Disabled indicator", lamp.sprite.name);
            Click("Muting");
            Assert.True((bool)Get("General", "Enabled"));
            Assert.Equal("QuietCrafting.Enabled indicator", lamp.sprite.name);
        }

        [Fact]
        public void SearchFiltersRowsAndUpAndDownPageThroughALongList()
        {
            Start();
            // Twelve names are saved, Bell10 to Bell21. The search "bell" matches all of them
            // regardless of case, eight to a page.
            Set("Sounds", "SavedClips", string.Join(";", Enumerable.Range(10, 12).Select(index => "Bell" + index)));
            OpenMenu();
            Click("Saved");
            Resources.FindObjectsOfTypeAll<TMP_InputField>().Single().text = "bell";
            Assert.Equal(8, Rows().Length);
            Assert.Equal("Bell10", Rows()[0]);
            Assert.False(Button("Up").interactable);
            // Down stops at the end of the list, showing the last eight, Bell14 to Bell21, and
            // then cannot go further.
            Click("Down");
            Assert.Equal(Enumerable.Range(14, 8).Select(index => "Bell" + index), Rows());
            Assert.False(Button("Down").interactable);
            Click("Up");
            Assert.Equal("Bell10", Rows()[0]);
            Resources.FindObjectsOfTypeAll<TMP_InputField>().Single().text = "CRAFT";
            Assert.Equal(new[] { "ElvenCraftingTable1" }, Rows());
        }

        [Fact]
        public void ClosingTheMenuReleasesThePlayersInput()
        {
            Start();
            OpenMenu();
            // A second open still leaves one pause entry; Close removes it and the Canvas.
            OpenMenu();
            Assert.Equal(new[] { "QuietCrafting.SoundMenu" }, player.PauseObjects);
            Click("Close");
            Assert.Empty(player.PauseObjects);
            Assert.Empty(Resources.FindObjectsOfTypeAll<Canvas>());
        }
    }
}

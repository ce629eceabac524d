/*
 * Each test gets a fresh xUnit instance with its own temporary directory. Start makes that
 * directory the working directory, writes any settings, redirects Console.Out to a StringWriter
 * and adds the plugin component. Dispose destroys the plugin, restores the console and the
 * directory, and deletes the files. Parallel runs are turned off for the whole assembly because
 * these tests change process-wide state: Console.Out, the working directory, Harmony's patches and
 * the plugin's static log.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuietCrafting.Tests
{
    /// <summary>
    /// The Valheim plugin as its host joins it: made on a GameObject, driven through the stand-in
    /// game methods, read back from volumes, console output and the settings file.
    /// </summary>
    public class ValheimTests : IDisposable
    {
        /// <summary>
        /// The plugin's id. It names the settings file and owns the Harmony patches that
        /// PatchedMethods counts.
        /// </summary>
        private const string Guid = "soldavex.valheim_mod.quietcrafting";
        /// <summary>
        /// Each category gets a different volume, so the volume a sound ends at shows which setting
        /// reached it; for example, 60 becomes 0.6.
        /// </summary>
        private static readonly string[] Volumes = { "[Fabrication]", "Fabricator Volume = 60", "Producer Volume = 10",
            "[Construction]", "Builder Volume = 40", "Destruction Volume = 50", "[Crafting]", "Hammer Volume = 30",
            "[Misc]", "Oven Door Volume = 20" };

        private readonly string directory = Directory.CreateTempSubdirectory("valheim").FullName;
        private readonly string workingDirectory = Environment.CurrentDirectory;
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        private GameObject manager;

        private string CfgPath => Path.Combine(directory, "BepInEx", "config", Guid + ".cfg");

        /// <summary>
        /// Starts the plugin as BepInEx does, over a settings file of the given lines if any.
        /// </summary>
        private void Start(params string[] settings)
        {
            // The plugin's BepInEx/config path lies under the working directory, which is why
            // CfgPath finds the file here.
            Environment.CurrentDirectory = directory;
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            // The settings are written before the plugin is added, so it reads them. Without
            // settings the plugin writes its defaults: every volume 80 and LogLevel 3.
            if (settings.Length > 0) File.WriteAllLines(CfgPath, settings);
            // Output is redirected before the plugin is added, so its Awake log line is caught.
            Console.SetOut(output);
            manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<soldavex.ValheimMods.QuietCrafting>();
        }

        public void Dispose()
        {
            // Destroying the plugin removes its patches (see V9), so the next test starts without
            // them.
            UnityEngine.Object.Destroy(manager);
            Console.SetOut(console);
            Environment.CurrentDirectory = workingDirectory;
            Directory.Delete(directory, true);
        }

        private static AudioSource Source(GameObject parent, string name)
        {
            var child = new GameObject(name, typeof(AudioSource));
            child.transform.SetParent(parent.transform);
            return child.GetComponent<AudioSource>();
        }

        /// <summary>
        /// Two loop sources go under one windmill, then one UpdateAudio call is made, after which
        /// the tests read the loop volumes.
        /// </summary>
        private static Windmill MakeWindmill()
        {
            var windmill = new GameObject("windmill", typeof(Windmill)).GetComponent<Windmill>();
            windmill.m_sfxLoops = new[] { Source(windmill.gameObject, "wind"), Source(windmill.gameObject, "gears") };
            windmill.UpdateAudio(0.02f);
            return windmill;
        }

        /// <summary>
        /// Makes a sound object named like a game clone, optionally under a parent named root, and
        /// returns its volume after ZSFX.Play. A result of 1 is what the tests expect from a sound
        /// the plugin leaves alone.
        /// </summary>
        private static float Play(string name, string root = null)
        {
            var sound = new GameObject(name, typeof(AudioSource), typeof(ZSFX));
            if (root != null) sound.transform.SetParent(new GameObject(root).transform);
            sound.GetComponent<ZSFX>().Play();
            return sound.GetComponent<AudioSource>().volume;
        }

        private static void RunCommand(string text) =>
            new GameObject("Console", typeof(Terminal)).GetComponent<Terminal>().TryRunCommand(text);

        private static int PatchedMethods() =>
            Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Guid));

        [Fact]
        public void V1_AwakePatchesBindsSettingsAndLogs()
        {
            Start();
            string cfg = File.ReadAllText(CfgPath);
            foreach (string key in new[] { "Fabricator", "Producer", "Builder", "Destruction", "Hammer", "Windmill", "Cauldron", "Oven Door" })
                Assert.Contains(key + " Volume = 80", cfg);
            Assert.Contains("LogLevel = 3", cfg);
            Assert.Contains("[Info:QuietCrafting] Awake", output.ToString());
            Assert.Equal(6, PatchedMethods());
        }

        [Fact]
        public void SettingsOutOfRangeAreHeldToTheirRange()
        {
            // 150 is held to 100, giving a volume of 1. LogLevel 0 is raised to 1 and written back
            // to the file.
            Start("[Misc]", "Windmill Volume = 150", "[Utility]", "LogLevel = 0");
            Assert.All(MakeWindmill().m_sfxLoops, a => Assert.Equal(1f, a.volume));
            Assert.Equal(1, soldavex.ValheimMods.QuietCrafting.Log.LogLevel);
            Assert.Contains("LogLevel = 1", File.ReadAllText(CfgPath));
        }

        [Fact]
        public void V2_WindmillLoopsPlayAtWindmillVolume()
        {
            Start("[Misc]", "Windmill Volume = 40");
            Assert.All(MakeWindmill().m_sfxLoops, a => Assert.Equal(0.4f, a.volume));
        }

        /// <summary>
        /// The spinning wheel and the smelter give every source below them, grandchildren included,
        /// the Fabricator volume, 0.6; the oven is left at 1.
        /// </summary>
        [Theory]
        [InlineData("$piece_spinningwheel", 0.6f)]
        [InlineData("$piece_smelter", 0.6f)]
        [InlineData("$piece_oven", 1f)]
        public void V3_OnlyFabricatorsSetEverySourceUnderThem(string name, float expected)
        {
            Start(Volumes);
            var smelter = new GameObject("station", typeof(Smelter)).GetComponent<Smelter>();
            smelter.m_name = name;
            AudioSource fire = Source(smelter.gameObject, "fire");
            AudioSource[] sources = { fire, Source(fire.gameObject, "embers") };
            smelter.UpdateSmelter();
            Assert.All(sources, a => Assert.Equal(expected, a.volume));
        }

        /// <summary>
        /// Each name part picks its setting: produce gives 0.1 (Producer), oven_close 0.2 (Oven
        /// Door), repairitem_workbench 0.3 (Hammer), build_hammer 0.4 (Builder) and destroyed 0.5
        /// (Destruction). A sound named just sfx, in either case, goes by its parent: fx_sw_produce
        /// gives 0.1 and fx_crystal_destruction gives 0.4. Campfire, bow and plain metal-blocked
        /// sounds stay at 1.
        /// </summary>
        [Theory]
        [InlineData("sfx_smelter_produce(Clone)", null, 0.1f)]
        [InlineData("sfx_oven_close(Clone)", null, 0.2f)]
        [InlineData("sfx_gui_repairitem_workbench(Clone)", null, 0.3f)]
        [InlineData("sfx_build_hammer_metal(Clone)", null, 0.4f)]
        [InlineData("sfx_stone_destroyed(Clone)", null, 0.5f)]
        [InlineData("sfx", "fx_sw_produce(Clone)", 0.1f)]
        [InlineData("SFX", "fx_crystal_destruction(Clone)", 0.4f)]
        [InlineData("sfx", "fx_campfire(Clone)", 1f)]
        [InlineData("sfx_bow_draw(Clone)", null, 1f)]
        [InlineData("sfx_metal_blocked(Clone)", null, 1f)]
        public void V4_StationSoundsGetTheirSettingsVolume(string name, string root, float expected)
        {
            Start(Volumes);
            Assert.Equal(expected, Play(name, root));
        }

        /// <summary>
        /// Destroying an iron piece turns the next two metal-blocked sounds, the overlay and the
        /// first clone, to the Destruction volume of 0.5. The third is back at 1, and a wood piece
        /// changes none of them.
        /// </summary>
        [Theory]
        [InlineData("iron_grate(Clone)", 0.5f)]
        [InlineData("wood_wall(Clone)", 1f)]
        public void V5_IronPieceTurnsDownTheNextTwoMetalBlockedSounds(string piece, float turned)
        {
            Start(Volumes);
            new GameObject(piece, typeof(WearNTear)).GetComponent<WearNTear>().Destroy();
            float[] volumes = { Play("sfx_metal_blocked_overlay"), Play("sfx_metal_blocked(Clone)"), Play("sfx_metal_blocked(Clone)") };
            Assert.Equal(new[] { turned, turned, 1f }, volumes);
        }

        /// <summary>
        /// A Cauldron Volume of 25 gives the cauldron's bubbling 0.25, while a forge keeps 1.
        /// </summary>
        [Theory]
        [InlineData("$piece_cauldron", 0.25f)]
        [InlineData("$piece_forge", 1f)]
        public void V6_CauldronBubblesAtCauldronVolume(string name, float expected)
        {
            Start("[Misc]", "Cauldron Volume = 25");
            var station = new GameObject("station", typeof(CraftingStation)).GetComponent<CraftingStation>();
            station.m_name = name;
            AudioSource bubbling = Source(station.gameObject, "bubbling");
            station.FixedUpdate();
            Assert.Equal(expected, bubbling.volume);
        }

        /// <summary>
        /// The command name matches regardless of case, and spaces around = are allowed. 9 is held
        /// to 5, 0 is raised to 1, and a non-number leaves the default 3. The level is saved to the
        /// file, and the command never reaches the terminal.
        /// </summary>
        [Theory]
        [InlineData("quietcrafting loglevel=4", 4)]
        [InlineData("QuietCrafting loglevel = 9", 5)]
        [InlineData("quietcrafting loglevel=0", 1)]
        [InlineData("quietcrafting loglevel=x", 3)]
        public void V7_LoglevelIsHeldTo1To5AndSwallowed(string command, int expected)
        {
            Start();
            RunCommand(command);
            Assert.Equal(expected, soldavex.ValheimMods.QuietCrafting.Log.LogLevel);
            Assert.Contains($"LogLevel = {expected}", File.ReadAllText(CfgPath));
            Assert.DoesNotContain("Unknown command", output.ToString());
        }

        [Fact]
        public void V7_ConfigReloadsTheFileAndOtherCommandsPassOn()
        {
            Start();
            string cfg = File.ReadAllText(CfgPath);
            // The file is edited while the plugin runs, and the config command reloads it, so the
            // windmill plays at 0.1 and LogLevel becomes 4. help passes on to the terminal's own
            // handling.
            File.WriteAllText(CfgPath, cfg.Replace("Windmill Volume = 80", "Windmill Volume = 10").Replace("LogLevel = 3", "LogLevel = 4"));
            RunCommand("quietcrafting config");
            RunCommand("help");
            Assert.All(MakeWindmill().m_sfxLoops, a => Assert.Equal(0.1f, a.volume));
            Assert.Equal(4, soldavex.ValheimMods.QuietCrafting.Log.LogLevel);
            Assert.DoesNotContain("Unknown command: quietcrafting", output.ToString());
            Assert.Contains("Unknown command: help", output.ToString());
        }

        /// <summary>
        /// Level L writes the last L-1 of Trace, Debug, Info and Warning, so level 1 writes none of
        /// them. The Awake info line appears from level 3 up.
        /// </summary>
        [Theory]
        [InlineData(1, "")]
        [InlineData(2, "W")]
        [InlineData(3, "IW")]
        [InlineData(4, "DIW")]
        [InlineData(5, "TDIW")]
        public void V8_EachLevelWritesOnlyItsLines(int level, string written)
        {
            Start("[Utility]", $"LogLevel = {level}");
            soldavex.ValheimMods.Logging log = soldavex.ValheimMods.QuietCrafting.Log;
            log.Trace("T");
            log.Debug("D");
            log.Info("I");
            log.Warning("W");
            string[] lines = output.ToString().Split(Environment.NewLine);
            Assert.Equal(written, string.Concat("TDIW".Where(c => lines.Any(line => line.EndsWith("] " + c)))));
            Assert.Equal(level >= 3, lines.Contains("[Info:QuietCrafting] Awake"));
        }

        [Fact]
        public void CopyComponentToGameObjectSetsTheDestinationComponent()
        {
            Start();
            var forge = new GameObject("forge", typeof(CraftingStation)).GetComponent<CraftingStation>();
            forge.m_name = "$piece_forge";
            var destination = new GameObject("copy");
            // The copy adds a CraftingStation to the destination whose m_name matches the
            // source's, and the call returns true.
            Assert.True(soldavex.ValheimMods.Utils.CopyComponentToGameObject(forge, ref destination));
            Assert.Equal("$piece_forge", destination.GetComponent<CraftingStation>().m_name);
        }

        [Fact]
        public void V9_DestroyingThePluginRemovesItsPatches()
        {
            // With the plugin destroyed before anything runs, no patch remains. The windmill keeps
            // 1 despite the setting of 40, and the command falls through to the terminal.
            Start("[Misc]", "Windmill Volume = 40");
            UnityEngine.Object.Destroy(manager);
            RunCommand("quietcrafting config");
            Assert.Equal(0, PatchedMethods());
            Assert.All(MakeWindmill().m_sfxLoops, a => Assert.Equal(1f, a.volume));
            Assert.Contains("Unknown command: quietcrafting config", output.ToString());
        }
    }
}

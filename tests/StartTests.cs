/*
 * Covers plugin startup and configuration: the sections written at load, upgrading of older files
 * passed to PluginConfig.Bind, values received from a server through Jotunn's
 * SynchronizationManager, and the "wings" console command. Tests that bind a temporary ConfigFile
 * rebind Plugin.Config in finally, so the rest of the run uses the loaded plugin's settings again.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Wings.Tests
{
    public class StartTests : Scene
    {
        [Fact]
        public void LoadingThePluginWritesEverySectionAndGivesPlayersWings()
        {
            // The file is the one the plugin wrote into the run's fresh temp folder, so it holds
            // only defaults.
            string text = File.ReadAllText(ConfigPath);
            foreach (string section in new[] { "1 - General", "2 - Flight", "3 - Looks", "4 - Wings: Hatchling", "5 - Wings: Fallen Valkyrie", "6 - Wings: Volture", "9 - Debug" })
            {
                Assert.Contains("[" + section + "]", text);
            }
            // A WingsVisual is already on the player spawned for this test.
            Assert.NotNull(Visual);
        }

        private static string OldFile(params string[] lines)
        {
            // A unique temp name keeps each test's file separate. Binding it with saveOnInit false
            // means the migration's own save is the only write to it.
            string path = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void AnOldConfigIsMovedToTodaysLayoutOnceAndSaved()
        {
            // A version-4 file. The assertions below expect these results: the Looks scale and
            // colour move into Hatchling's Scale and Color, FlySpeed 15 is copied into all three
            // types, EveryoneHasWings is reset to false, DoubleTapWindow is kept, the DeerStew
            // unlock becomes HelmetDrake, and the file is saved as version 9 without WingScale.
            string path = OldFile("[1 - General]", "EveryoneHasWings = true", "[2 - Flight]", "FlySpeed = 15", "DoubleTapWindow = 0.5",
                "[3 - Looks]", "WingScale = 2", "WingColor = #FF0000", "[4 - Wings: Hatchling]", "UnlockItems = DeerStew", "[9 - Debug]", "ConfigVersion = 4");
            try
            {
                PluginConfig.Bind(new ConfigFile(path, false));
                WingType hatchling = WingTypes.Get("Hatchling");
                Assert.Equal(2f, hatchling.Scale.Value);
                Assert.Equal(new Color(1f, 0f, 0f), hatchling.Color.Value);
                Assert.All(WingTypes.All, t => Assert.Equal(15f, t.FlySpeed.Value));
                Assert.False(PluginConfig.EveryoneHasWings.Value);
                Assert.Equal(0.5f, PluginConfig.DoubleTapWindow.Value);
                Assert.Equal("HelmetDrake", hatchling.UnlockItems.Value);
                string saved = File.ReadAllText(path);
                Assert.Contains("ConfigVersion = 9", saved);
                Assert.DoesNotContain("WingScale", saved);
                // Three matches, one FlySpeed line in each wing section.
                Assert.Equal(3, Regex.Matches(saved, "FlySpeed = 15").Count);
            }
            finally
            {
                PluginConfig.Bind(Plugin.Config);
            }
        }

        [Fact]
        public void EachMigrationStepRunsOnlyBelowItsVersion()
        {
            // At version 5, Effects "Smoke" is cleared and Volture's FlySpeed 0 becomes 8.
            // Rebinding the same lines at version 9 keeps both as written.
            string[] lines = { "[5 - Wings: Fallen Valkyrie]", "Effects = Smoke", "[6 - Wings: Volture]", "FlySpeed = 0", "[9 - Debug]", "ConfigVersion = 5" };
            try
            {
                PluginConfig.Bind(new ConfigFile(OldFile(lines), false));
                Assert.Equal("", WingTypes.Get("FallenValkyrie").Effects.Value);
                Assert.Equal(8f, WingTypes.Get("Volture").FlySpeed.Value);

                // Index 5 is the ConfigVersion line.
                lines[5] = "ConfigVersion = 9";
                PluginConfig.Bind(new ConfigFile(OldFile(lines), false));
                Assert.Equal("Smoke", WingTypes.Get("FallenValkyrie").Effects.Value);
                Assert.Equal(0f, WingTypes.Get("Volture").FlySpeed.Value);
            }
            finally
            {
                PluginConfig.Bind(Plugin.Config);
            }
        }

        [Fact]
        public void TheServersSyncedValuesTakeEffectAndClientOnlyOnesStay()
        {
            // Counts how many times PluginConfig.Changed is raised.
            int changed = 0;
            System.Action count = () => changed++;
            PluginConfig.Changed += count;
            // One value the server applies and one it must not: DebugLogging stays false on the
            // client.
            var values = new Dictionary<ConfigDefinition, string>
            {
                [new ConfigDefinition("5 - Wings: Fallen Valkyrie", "FlySpeed")] = "20",
                [new ConfigDefinition("9 - Debug", "DebugLogging")] = "true",
            };
            try
            {
                // The first receive logs "Received server config" along with a per-type summary
                // that already shows the new speed of 20.
                string log = Captured(() => SynchronizationManager.ReceiveServerConfig(Plugin.Config, values));
                Assert.Equal(20f, WingTypes.Get("FallenValkyrie").FlySpeed.Value);
                Assert.False(PluginConfig.DebugLogging.Value);
                Assert.Contains("Received server config: ", log);
                Assert.Contains("FallenValkyrie: unlock=[CapeFeather] prio=3 speed=20/10", log);
                Assert.True(changed > 0);
                // A second receive with the same values logs "Server config updated" instead.
                Assert.Contains("Server config updated: ", Captured(() => SynchronizationManager.ReceiveServerConfig(Plugin.Config, values)));
            }
            finally
            {
                // Unsubscribing keeps the counter from outliving the test.
                PluginConfig.Changed -= count;
            }
        }

        [Fact]
        public void TheWingsCommandPrintsTheSettingsAndEachVisual()
        {
            // The command output contains both PluginConfig.Describe() and a line for the local
            // player's visual.
            string output = Captured(() => Console.instance.TryRunCommand("wings"));
            Assert.Contains(PluginConfig.Describe(), output);
            Assert.Contains("Player: " + Visual.Describe(), output);
        }
    }
}

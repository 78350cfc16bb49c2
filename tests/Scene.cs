// The game's side for the tests, as the example host joins it: the plugin is loaded once for the
// whole run (Harmony patches are global), and each test gets a fresh local player and default settings.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Wings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wings.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so the constructor
    /// and Dispose bracket every test, while the static constructor runs once for the whole run.
    /// </summary>
    public abstract class Scene : IDisposable
    {
        protected static readonly BaseUnityPlugin Plugin;
        protected static readonly string ConfigPath;
        protected readonly Player Player;
        private readonly List<Player> _players = new List<Player>();

        static Scene()
        {
            // A new temp folder makes each run start with no .cfg, so the plugin writes its
            // defaults there. StartTests reads that file through ConfigPath.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "wings-tests-" + Guid.NewGuid().ToString("N"));
            ConfigPath = Path.Combine(Paths.ConfigPath, WingsPlugin.Guid + ".cfg");
            new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            // The ZNetScene object already exists when the plugin is loaded.
            Plugin = Chainloader.LoadPlugin(typeof(WingsPlugin).Assembly);
        }

        protected Scene(float height = 0f)
        {
            // Setting m_localPlayer makes the code under test treat this player as local. One
            // frame lets its components start.
            Player = Player.m_localPlayer = Spawn("Player", height);
            Frame.Run();
        }

        /// <summary>
        /// Every spawned player is recorded so Dispose can destroy it.
        /// </summary>
        protected Player Spawn(string name, float height = 0f)
        {
            Player player = Art.SpawnPlayer(name, new Vector3(0f, height, 0f));
            _players.Add(player);
            return player;
        }

        internal WingsVisual Visual => Player.GetComponent<WingsVisual>();

        /// <summary>
        /// The key is held for exactly one frame and then released, so each call counts as a
        /// separate tap.
        /// </summary>
        protected static void Press(string key)
        {
            ZInput.Held.Add(key);
            Frame.Run();
            ZInput.Held.Remove(key);
        }

        /// <summary>Jumps, then presses Jump again in the air.</summary>
        protected static void TakeOff()
        {
            Press("jump");
            Frame.Run(10);
            Press("jump");
        }

        protected static string Captured(Action action)
        {
            // Console.Out is swapped during the action and restored in finally, even if the action
            // throws. The return value is everything written in between.
            TextWriter console = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(console);
            }
            return output.ToString();
        }

        public void Dispose()
        {
            // Any running flight is stopped before the players are destroyed.
            Flight.Stop(Player, "test over");
            ZInput.Held.Clear();
            _players.ForEach(p => UnityEngine.Object.DestroyImmediate(p.gameObject));
            // Flap effect clones are not children of a player, so they are found by name and
            // destroyed until none is left.
            for (GameObject fx; (fx = GameObject.Find("sfx_wingflap(Clone)")) != null;)
            {
                UnityEngine.Object.DestroyImmediate(fx);
            }
            // Every config entry goes back to its default so no test's settings reach the next
            // one. The final frame applies the reset.
            foreach (var entry in Plugin.Config)
            {
                entry.Value.BoxedValue = entry.Value.DefaultValue;
            }
            Frame.Run();
        }
    }
}

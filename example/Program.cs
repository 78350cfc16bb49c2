// The example host: the game's part and no more. It loads the plugin as BepInEx does, with its
// config under the folder named by the first argument, spawns the local player on the ground and
// runs the commands read from standard input, one a line (see README.md).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

string[] keys = { "forward", "back", "left", "right", "jump", "crouch", "run", "walk", "attack", "dodge" };
// Must be set before LoadPlugin, because the plugin's constructor builds its ConfigFile from
// Paths.ConfigPath. With the argument run1, the settings file is run1/BepInEx/config/<plugin
// Guid>.cfg.
Paths.ConfigPath = Path.Combine(args.Length > 0 ? args[0] : ".", "BepInEx", "config");
new GameObject("_ZNetScene").AddComponent<ZNetScene>();
Assembly mod = Assembly.Load("Wings");
BaseUnityPlugin plugin = Chainloader.LoadPlugin(mod);
// Assigning m_localPlayer is what makes this player read ZInput in FixedUpdate. Spawned at height
// 0, it starts on the ground.
Player player = Player.m_localPlayer = Art.SpawnPlayer("Player", Vector3.zero);
// Flight is internal, so IsFlying is found by reflection and read as a static property with
// GetValue(null).
PropertyInfo flying = mod.GetType("Wings.Flight").GetProperty("IsFlying");

string line;
while ((line = System.Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith("#"))
    {
        continue;
    }
    System.Console.WriteLine("> " + line);
    string[] words = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
    // Everything after the command word, with inner spaces kept: 'effect Rested' gives 'Rested',
    // and 'cmd wings' gives 'wings'.
    string rest = line.Substring(words[0].Length).Trim();
    string[] unknown = words.Skip(1).Where(k => !keys.Contains(k)).ToArray();
    switch (words[0])
    {
        case "wait":
            // A missing or unreadable count runs a single frame; 'wait 50' runs fifty.
            Frame.Run(int.TryParse(rest, out int n) ? n : 1);
            break;
        // Comes before the plain hold, release and press cases, so a key name outside keys, or no
        // key at all, prints the list and leaves Held untouched.
        case "hold" or "release" or "press" when unknown.Length > 0 || words.Length == 1:
            System.Console.WriteLine("keys: " + string.Join(" ", keys));
            break;
        case "hold":
            ZInput.Held.UnionWith(words.Skip(1));
            break;
        case "release":
            ZInput.Held.ExceptWith(words.Skip(1));
            break;
        case "press":
            // The keys stay held across one Frame.Run call and are then let go, which gives
            // Flight.OnControls a press edge to see.
            ZInput.Held.UnionWith(words.Skip(1));
            Frame.Run();
            ZInput.Held.ExceptWith(words.Skip(1));
            break;
        case "equip":
            player.EquipItem(rest);
            break;
        case "unequip":
            player.UnequipItem(rest);
            break;
        case "eat":
            player.EatFood(rest);
            break;
        case "effect":
            player.GetSEMan().AddStatusEffect(rest);
            break;
        case "remote":
            // The remote player's view takes the local player's ZDO, so it reads whatever is
            // written there for the local player, such as WingsAccess.WriteZdo in
            // Flight.OnControls. It stands 2 units to the side.
            Art.SpawnPlayer("Remote", new Vector3(2f, 0f, 0f)).GetComponent<ZNetView>().m_zdo = player.GetComponent<ZNetView>().GetZDO();
            break;
        // Both '/' and '=' are needed, else the line falls through to default. For
        // 'General/Speed=3', slash is 7 and eq is 13, giving section 'General', key 'Speed' and
        // value '3'; the key is not trimmed.
        case "sync" when rest.Contains('/') && rest.Contains('='):
            int slash = rest.IndexOf('/'), eq = rest.IndexOf('=');
            SynchronizationManager.ReceiveServerConfig(plugin.Config, new Dictionary<ConfigDefinition, string>
            {
                [new ConfigDefinition(rest.Substring(0, slash), rest.Substring(slash + 1, eq - slash - 1))] = rest.Substring(eq + 1),
            });
            break;
        case "cmd":
            Console.instance.TryRunCommand(rest);
            break;
        case "print":
            Rigidbody body = player.GetComponent<Rigidbody>();
            System.Console.WriteLine($"position={player.transform.position} velocity={body.linearVelocity} stamina={player.GetStamina():0.0} " +
                $"health={player.GetHealth():0.0} flying={flying.GetValue(null)}");
            break;
        default:
            System.Console.WriteLine("'" + line + "' is not a command (wait, hold, release, press, equip, unequip, eat, effect, remote, sync SECTION/KEY=VALUE, cmd, print)");
            break;
    }
}

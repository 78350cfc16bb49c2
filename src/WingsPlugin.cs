/*
 * The plugin BepInEx loads: Awake binds the settings, applies every Harmony patch in this assembly
 * and registers the console command "wings".
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Wings
{
    [BepInPlugin(Guid, "Wings", "1.0.0")]
    public class WingsPlugin : BaseUnityPlugin
    {
        /// <summary>Also the prefix of WingsAccess's ZDO keys.</summary>
        public const string Guid = "ValvoVex.Wings";

        private void Awake()
        {
            Log.Source = Logger;
            PluginConfig.Bind(Config);
            new Harmony(Guid).PatchAll(typeof(WingsPlugin).Assembly);
            CommandManager.Instance.AddConsoleCommand(new WingsCommand());
        }
    }

    /// <summary>"wings": the settings in short, then each live wings visual with its owner.</summary>
    internal sealed class WingsCommand : ConsoleCommand
    {
        public override string Name => "wings";

        public override string Help => "Shows the wings settings and every player's wings.";

        public override void Run(string[] args)
        {
            Console.instance.Print(PluginConfig.Describe());
            foreach (WingsVisual visual in WingsVisual.Instances)
            {
                Console.instance.Print(visual.Owner.GetPlayerName() + ": " + visual.Describe());
            }
        }
    }
}

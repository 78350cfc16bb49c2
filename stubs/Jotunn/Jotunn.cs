// Stand-in for Jotunn: BindConfig (synced flag, order, acceptable values), a SynchronizationManager
// that applies a server's values to the synced entries and raises OnConfigurationSynchronized, and
// the console-command registry, which hands its commands to the game's console.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>Binds an entry; only a synced one takes the server's value. The order goes into the description's tags.</summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description,
            bool synced = false, int order = 0, AcceptableValueBase acceptableValues = null)
        {
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, order));
            if (synced)
            {
                SynchronizationManager.Synced.Add(entry);
            }
            return entry;
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initial) => InitialSynchronization = initial;

        public bool InitialSynchronization { get; }
    }

    public static class SynchronizationManager
    {
        internal static readonly HashSet<ConfigEntryBase> Synced = new HashSet<ConfigEntryBase>();
        private static bool _received;

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>The server's config arrives: its values ("section", "key" to text) go to the synced entries of the file only.</summary>
        public static void ReceiveServerConfig(ConfigFile config, IDictionary<ConfigDefinition, string> values)
        {
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in config)
            {
                if (Synced.Contains(entry.Value) && values.TryGetValue(entry.Key, out string value))
                {
                    entry.Value.SetSerializedValue(value);
                }
            }
            bool initial = !_received;
            _received = true;
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs(initial));
        }
    }

    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand command) => global::Console.Commands[command.Name] = command.Run;
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Wings
{
    /// <summary>
    /// Server-controlled settings (synced through Jotunn) and a few client-only ones.
    /// </summary>
    internal static class PluginConfig
    {
        private const string GeneralSection = "1 - General";
        private const string FlightSection = "2 - Flight";
        private const string LookSection = "3 - Looks";
        private const string DebugSection = "9 - Debug";

        public static ConfigEntry<bool> EveryoneHasWings { get; private set; }
        public static ConfigEntry<float> DoubleTapWindow { get; private set; }
        public static ConfigEntry<bool> LandOnTouch { get; private set; }
        public static ConfigEntry<bool> NoStaminaRegenInAir { get; private set; }
        public static ConfigEntry<string> WingType { get; private set; }

        /// <summary>The wings everyone wears when EveryoneHasWings is on.</summary>
        public static WingType SelectedWingType => WingTypes.Get(WingType.Value);

        public static ConfigEntry<bool> ShowWingsOnGround { get; private set; }
        public static ConfigEntry<float> GrowSeconds { get; private set; }
        public static ConfigEntry<float> ShrinkSeconds { get; private set; }
        public static ConfigEntry<float> FlapStopSeconds { get; private set; }
        public static ConfigEntry<bool> FallingLegsWhileAttacking { get; private set; }
        public static ConfigEntry<bool> FlapSounds { get; private set; }

        public static ConfigEntry<bool> DebugLogging { get; private set; }
        public static ConfigEntry<int> ConfigVersion { get; private set; }
        public static ConfigFile File { get; private set; }

        public static event Action Changed;

        public static void Bind(ConfigFile config)
        {
            File = config;
            bool wasSaveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;

            EveryoneHasWings = config.BindConfig(GeneralSection, "EveryoneHasWings", false,
                "Every player has wings (the WingType in Looks), no unlock needed. Off: players get wings from each wing type's UnlockItems.");

            DoubleTapWindow = config.BindConfig(FlightSection, "DoubleTapWindow", 0.35f,
                "While flying, pressing Jump twice within this many seconds stops flying (you fall).",
                true, 2, new AcceptableValueRange<float>(0.1f, 1f));
            LandOnTouch = config.BindConfig(FlightSection, "LandOnTouch", true,
                "Touching the ground while flying lands you. Off: only a Jump double-tap or running out of stamina ends flight.",
                true, 1);
            NoStaminaRegenInAir = config.BindConfig(FlightSection,
                "NoStaminaRegenInAir", true,
                "Stamina doesn't regenerate while you are in the air (falling, jumping or flying); it starts again after the usual delay once you land. Off = vanilla (regenerates while falling).",
                true, 0);

            WingType = config.BindConfig(LookSection, "WingType", "FallenValkyrie",
                "The wings everyone wears when EveryoneHasWings is on. (Otherwise each player wears the unlocked wing type with the highest Priority.) Each type has its own section below for unlocking, flight and looks.",
                true, 10,
                new AcceptableValueList<string>(WingTypes.All.Select(t => t.Id).ToArray()));
            ShowWingsOnGround = config.BindConfig(LookSection, "ShowWingsOnGround", false,
                "Keep the folded wings visible while not flying. Off: they shrink away after landing (ShrinkSeconds).", true, 9);
            GrowSeconds = config.BindConfig(LookSection, "GrowSeconds", 1f,
                "Seconds the wings take to grow to full size when you take off. 0 = at once.",
                true, 8, new AcceptableValueRange<float>(0f, 10f));
            ShrinkSeconds = config.BindConfig(LookSection, "ShrinkSeconds", 1f,
                "Seconds the wings take to shrink away after landing. 0 = at once.",
                true, 7, new AcceptableValueRange<float>(0f, 10f));
            FlapStopSeconds = config.BindConfig(LookSection, "FlapStopSeconds", 1f,
                "Seconds the flapping takes to slow to a stop after landing (the wings keep their flying shape while they shrink). 0 = stop at once.",
                true, 6, new AcceptableValueRange<float>(0f, 10f));
            FlapSounds = config.BindConfig(LookSection, "FlapSounds", true,
                "Play the creature's own wing-flap sounds while flying, in time with the flapping.", true, 2);
            FallingLegsWhileAttacking = config.BindConfig(LookSection, "FallingLegsWhileAttacking", true,
                "While flying, attacks only move the upper body; the legs keep the falling pose.", true, 1);

            WingTypes.Bind(config);

            DebugLogging = config.BindConfig(DebugSection, "DebugLogging", false,
                "Verbose logging for testing.");
            ConfigVersion = config.Bind(DebugSection, "ConfigVersion", 0, "Set by the mod to update old settings once. Do not edit.");

            MigrateOldLooks(config);

            if (ConfigVersion.Value < 6)
            {
                // Clear the old "Smoke" default effect; any other effects value is left alone.
                WingType t = WingTypes.Get("FallenValkyrie");
                if ((t.Effects.Value ?? "").Trim() == "Smoke")
                {
                    t.Effects.Value = "";
                }
                ConfigVersion.Value = 6;
            }

            if (ConfigVersion.Value < 7)
            {
                // Flight settings became part of each wing type. Move the old [2 - Flight]
                // values into every type's own section.
                MigrateFlightToTypes(config);
                EveryoneHasWings.Value = false;
                ConfigVersion.Value = 7;
            }

            if (ConfigVersion.Value < 8)
            {
                // Hand each type its default speeds wherever its value is missing.
                foreach (WingType t in WingTypes.All)
                {
                    if (t.FlySpeed.Value <= 0f) t.FlySpeed.Value = t.DefaultFlySpeed;
                    if (t.FlySlowSpeed.Value <= 0f) t.FlySlowSpeed.Value = t.DefaultFlySlowSpeed;
                }
                ConfigVersion.Value = 8;
            }

            if (ConfigVersion.Value < 9)
            {
                // "DeerStew" was the placeholder unlock; hand any type still using it over to its
                // default again (any other value is the player's own).
                WingType h = WingTypes.Get("Hatchling");
                if ((h.UnlockItems.Value ?? "").Trim() == "DeerStew")
                {
                    h.UnlockItems.Value = "HelmetDrake";
                }
                ConfigVersion.Value = 9;
            }

            config.Save();
            config.SaveOnConfigSet = wasSaveOnSet;

            Log.DebugEnabled = () => DebugLogging != null && DebugLogging.Value;

            config.SettingChanged += (_, __) => Changed?.Invoke();
            SynchronizationManager.OnConfigurationSynchronized += (_, args) =>
            {
                Log.Info((args.InitialSynchronization ? "Received server config: " : "Server config updated: ") + Describe());
                Changed?.Invoke();
            };
        }

        /// <summary>Copies values left in the config file's orphaned entries (the keys an older version of the same mod wrote) to their new definitions.</summary>
        private static void MigrateOldLooks(ConfigFile config)
        {
            if (ConfigVersion.Value >= 5)
            {
                return;
            }

            Log.Guard("Config migration", () =>
            {
                Dictionary<ConfigDefinition, string> orphaned = AccessTools
                    .Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) as
                    Dictionary<ConfigDefinition, string>;
                if (orphaned == null)
                {
                    return;
                }

                WingType h = WingTypes.Get("Hatchling");
                (string Section, string Key, ConfigEntryBase Entry)[] moves =
                {
                    (LookSection, "WingScale", h.Scale),
                    (LookSection, "WingOffset", h.Offset),
                    (LookSection, "WingRotation", h.Rotation),
                    (LookSection, "FoldedWingRotation", h.FoldedRotation),
                    (LookSection, "FlightFlapSpeed", h.FlapSpeed),
                    (LookSection, "FlightClip", h.FlightClip),
                    (LookSection, "HoverClip", h.HoverClip),
                    (LookSection, "FoldedClip", h.FoldedClip),
                    (LookSection, "FoldedClipTime", h.FoldedClipTime)
                };
                foreach ((string section, string key, ConfigEntryBase entry) in moves)
                {
                    var definition = new ConfigDefinition(section, key);
                    if (orphaned.TryGetValue(definition, out string value))
                    {
                        Log.Guard("Migrate " + key, () => entry.SetSerializedValue(value));
                        orphaned.Remove(definition);
                    }
                }

                var colorDef = new ConfigDefinition(LookSection, "WingColor");
                if (orphaned.TryGetValue(colorDef, out string colorValue))
                {
                    if (ColorUtility.TryParseHtmlString(colorValue.Trim(), out Color c))
                    {
                        h.Color.Value = c;
                    }
                    orphaned.Remove(colorDef);
                }
            });
            ConfigVersion.Value = 5;
        }

        /// <summary>Copies values left in the config file's orphaned entries ([2 - Flight]) to the matching key of every wing type.</summary>
        private static void MigrateFlightToTypes(ConfigFile config)
        {
            Log.Guard("Flight config migration", () =>
            {
                Dictionary<ConfigDefinition, string> orphaned = AccessTools
                    .Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) as
                    Dictionary<ConfigDefinition, string>;
                if (orphaned == null)
                {
                    return;
                }

                string[] keys = { "FlySpeed", "FlySlowSpeed", "SprintMultiplier", "VerticalSpeed",
                    "Acceleration", "StaminaDrain", "SprintStaminaDrain", "TakeOffStamina" };
                foreach (string key in keys)
                {
                    var definition = new ConfigDefinition(FlightSection, key);
                    if (!orphaned.TryGetValue(definition, out string value))
                    {
                        continue;
                    }
                    foreach (WingType t in WingTypes.All)
                    {
                        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in config)
                        {
                            if (entry.Key.Section == t.Section && entry.Key.Key == key)
                            {
                                entry.Value.SetSerializedValue(value);
                            }
                        }
                    }
                    orphaned.Remove(definition);
                }
            });
        }

        public static Vector3 ParseVector(string text, Vector3 fallback)
        {
            string[] parts = (text ?? "").Split(',');
            if (parts.Length != 3)
            {
                return fallback;
            }
            var values = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return fallback;
                }
            }
            return new Vector3(values[0], values[1], values[2]);
        }

        public static string Describe() =>
            $"everyone={EveryoneHasWings.Value} ({WingType.Value}), landOnTouch={LandOnTouch.Value}; " +
            string.Join("; ", WingTypes.All.Select(t =>
                $"{t.Id}: unlock=[{t.UnlockItems.Value}] prio={t.Priority.Value} speed={t.FlySpeed.Value:0.##}/{t.FlySlowSpeed.Value:0.##} " +
                $"sprint x{t.SprintMultiplier.Value:0.##} vertical={t.VerticalSpeed.Value:0.##} accel={t.Acceleration.Value:0.###} " +
                $"stamina {t.StaminaDrain.Value:0.##}/s sprint {t.SprintStaminaDrain.Value:0.##}/s takeoff {t.TakeOffStamina.Value:0.##}"));
    }
}

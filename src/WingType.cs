/*
 * Describes one wing type in two layers: plain Default fields set where the type is declared, and
 * ConfigEntry fields that Bind creates from them in a section of its own. The entries stay null
 * until Bind runs, so it must come before anything reads them. After that FastSpeed, SlowSpeed and
 * UnlockNames read the entries' current values on every call, so a changed setting is picked up
 * without binding again.
 */
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;

namespace Wings
{
    /// <summary>
    /// One kind of wings, taken from a creature's model, with its defaults and its config entries.
    /// </summary>
    sealed class WingType
    {
        /// <summary>
        /// Compared exactly against the id given to WingTypes.Get.
        /// </summary>
        public string Id;
        /// <summary>
        /// Appears in this type's section title and in the help text of its entries.
        /// </summary>
        public string DisplayName;
        public string Prefab;
        public string ModelPath;
        public string RootBone;
        public string[] WingBones;
        public string[] Renderers;
        public float DefaultScale;
        /// <summary>
        /// Offset and the rotations are kept as text; their entries describe three comma-separated
        /// numbers, such as "0, 0.3, -0.009".
        /// </summary>
        public string DefaultOffset;
        public string DefaultRotation;
        public string DefaultFoldedRotation;
        public Color DefaultColor;
        public string DefaultFlightClip;
        public string DefaultHoverClip;
        public string DefaultFoldedClip;
        public float DefaultFoldedClipTime;
        /// <summary>
        /// The defaults from here to DefaultStaminaDrain have initializers, so a type that leaves
        /// them out gets these values, e.g. a stamina drain of 2 per second.
        /// </summary>
        public string DefaultEffects = "";
        public bool DefaultClothGravity = true;
        public string DefaultUnlockItems = "";
        public float DefaultFlapSpeed = 1f;
        public float DefaultStaminaDrain = 2f;
        /// <summary>
        /// These four have no initializer and are 0 unless a type sets them; no declared type sets
        /// DefaultSprintMultiplier, so sprint flying starts off for all of them.
        /// </summary>
        public int DefaultPriority;
        public float DefaultSprintMultiplier;
        public float DefaultFlySpeed;
        public float DefaultFlySlowSpeed;

        /// <summary>
        /// Set by Bind; every entry of this type is bound under it.
        /// </summary>
        public string Section;
        public ConfigEntry<float> Scale;
        public ConfigEntry<string> Offset;
        public ConfigEntry<string> Rotation;
        public ConfigEntry<string> FoldedRotation;
        public ConfigEntry<Color> Color;
        public ConfigEntry<float> FlapSpeed;
        public ConfigEntry<string> FlightClip;
        public ConfigEntry<string> HoverClip;
        public ConfigEntry<string> FoldedClip;
        public ConfigEntry<float> FoldedClipTime;
        public ConfigEntry<string> Effects;
        public ConfigEntry<bool> ClothGravity;
        public ConfigEntry<string> UnlockItems;
        public ConfigEntry<int> Priority;
        public ConfigEntry<float> FlySpeed;
        public ConfigEntry<float> FlySlowSpeed;
        public ConfigEntry<float> SprintMultiplier;
        public ConfigEntry<float> VerticalSpeed;
        public ConfigEntry<float> Acceleration;
        public ConfigEntry<float> Deceleration;
        public ConfigEntry<float> StaminaDrain;
        public ConfigEntry<float> SprintStaminaDrain;
        public ConfigEntry<float> TakeOffStamina;

        /// <summary>
        /// Reads the entry on each call, so a new FlySpeed applies at once; before Bind it throws,
        /// as the entry is still null.
        /// </summary>
        public float FastSpeed => FlySpeed.Value;

        public float SlowSpeed => FlySlowSpeed.Value;

        public string[] UnlockNames()
        {
            // Null counts as empty; splitting, trimming and dropping blanks turns " CapeFeather,
            // ,DeerStew" into [CapeFeather, DeerStew], and an empty value into an empty array.
            return (UnlockItems.Value ?? "").Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToArray();
        }

        public void Bind(ConfigFile config, int index)
        {
            // Index 0 gives "4 - Wings: Hatchling" and index 2 "6 - Wings: Volture"; because the
            // index is part of it, two types with the same DisplayName still get separate
            // sections.
            Section = $"{4 + index} - Wings: {DisplayName}";
            string name = DisplayName;

            // The trailing number sets each entry's order in the section, counting down from
            // UnlockItems at 30, with Acceleration and Deceleration sharing 24 and Effects and
            // ClothGravity sharing 0.
            UnlockItems = config.BindConfig(Section, "UnlockItems", DefaultUnlockItems,
                "Prefab names that give a player the " + name + " wings, comma-separated (e.g. CapeFeather, DeerStew). A player has them while one of these is equipped, while one of these foods is still active, or while a status effect with that name is on them. Empty = these wings can't be unlocked (except through EveryoneHasWings).",
                true, 30);
            Priority = config.BindConfig(Section, "Priority", DefaultPriority,
                "When a player has unlocked several wing types, the one with the highest Priority is used.",
                true, 29);
            // Where a range is given, BepInEx keeps the stored value inside it, so FlySpeed stays
            // between 0 and 100.
            FlySpeed = config.BindConfig(Section, "FlySpeed", DefaultFlySpeed,
                "Normal flying speed in m/s with these wings.",
                true, 28, new AcceptableValueRange<float>(0f, 100f));
            FlySlowSpeed = config.BindConfig(Section, "FlySlowSpeed", DefaultFlySlowSpeed,
                "Flying speed with walk toggled on, in m/s.",
                true, 27, new AcceptableValueRange<float>(0f, 100f));
            SprintMultiplier = config.BindConfig(Section, "SprintMultiplier", DefaultSprintMultiplier,
                "Holding Run multiplies the flying speed by this (and uses SprintStaminaDrain). 0 = no sprint flying at all.",
                true, 26, new AcceptableValueRange<float>(0f, 5f));
            // From here to TakeOffStamina the defaults are literal values shared by every type,
            // not taken from its Default fields.
            VerticalSpeed = config.BindConfig(Section, "VerticalSpeed", 6f,
                "Climb (hold Jump) and descend (hold Crouch) speed in m/s.",
                true, 25, new AcceptableValueRange<float>(0.5f, 50f));
            Acceleration = config.BindConfig(Section, "Acceleration", 0.01f,
                "How quickly you speed up toward the speed your keys ask for, per physics tick (0-1; the Hatchling uses 0.05).",
                true, 24, new AcceptableValueRange<float>(0.001f, 1f));
            Deceleration = config.BindConfig(Section, "Deceleration", 0.02f,
                "How quickly you slow down when you are faster than your keys ask for, per physics tick (0-1). This is what brakes the momentum you take off with: jump off a cliff, open your wings and let go of the keys, and your fall eases into a hover (no fall damage). Lower = longer glide-out, higher = harder stop.",
                true, 24, new AcceptableValueRange<float>(0.001f, 1f));
            StaminaDrain = config.BindConfig(Section, "StaminaDrain", DefaultStaminaDrain,
                "Stamina per second while flying (stamina does not regenerate in the air). At 0 stamina you fall. 0 = free flight.",
                true, 23, new AcceptableValueRange<float>(0f, 100f));
            SprintStaminaDrain = config.BindConfig(Section, "SprintStaminaDrain", 1f,
                "Stamina per second while sprinting in the air (instead of StaminaDrain).",
                true, 22, new AcceptableValueRange<float>(0f, 100f));
            TakeOffStamina = config.BindConfig(Section, "TakeOffStamina", 10f,
                "Stamina used to take off. You need at least this much to take off.",
                true, 21, new AcceptableValueRange<float>(0f, 200f));

            // Scale can't reach 0: its range starts at 0.05.
            Scale = config.BindConfig(Section, "Scale", DefaultScale,
                "Size compared to the " + name + "'s own wings.",
                true, 10, new AcceptableValueRange<float>(0.05f, 3f));
            Offset = config.BindConfig(Section, "Offset", DefaultOffset,
                "Where the wing roots sit, in metres (right, up, forward) from the player's chest bone.",
                true, 9);
            Rotation = config.BindConfig(Section, "Rotation", DefaultRotation,
                "Rotation of the " + name + " model on your back while flying (x, y, z degrees).",
                true, 8);
            FoldedRotation = config.BindConfig(Section, "FoldedRotation", DefaultFoldedRotation,
                "Rotation of the " + name + " model with folded wings (only with ShowWingsOnGround).",
                true, 7);
            // White leaves the texture as it is; Hatchling defaults to a dark grey of 0.15 on each
            // channel.
            Color = config.BindConfig(Section, "Color", DefaultColor,
                "Colour multiplied onto the wings' texture (white = the creature's own colours). ",
                true, 6);
            FlapSpeed = config.BindConfig(Section, "FlapSpeed", DefaultFlapSpeed,
                "Wing animation speed while flying.",
                true, 5, new AcceptableValueRange<float>(0f, 3f));
            FlightClip = config.BindConfig(Section, "FlightClip", DefaultFlightClip,
                name + " animation for the wings while flying forward. The log lists its animations. Rejoin to apply.",
                true, 4);
            HoverClip = config.BindConfig(Section, "HoverClip", DefaultHoverClip,
                name + " animation for the wings while hovering in place. Rejoin to apply.",
                true, 3);
            FoldedClip = config.BindConfig(Section, "FoldedClip", DefaultFoldedClip,
                name + " animation whose pose folds the wings (only with ShowWingsOnGround). Rejoin to apply.",
                true, 2);
            // Range 0 to 10 seconds; Hatchling's default folded pose is taken at 2.2 s of its Walk
            // clip.
            FoldedClipTime = config.BindConfig(Section, "FoldedClipTime", DefaultFoldedClipTime,
                "Second of FoldedClip used as the folded pose. Rejoin to apply.",
                true, 1, new AcceptableValueRange<float>(0f, 10f));
            Effects = config.BindConfig(Section, "Effects", DefaultEffects,
                "The " + name + "'s particle effects to keep on the wings, by GameObject name, comma-separated (empty = none). Rejoin or switch WingType to apply.",
                true, 0);
            ClothGravity = config.BindConfig(Section, "ClothGravity", DefaultClothGravity,
                "Cloth parts of the wings (the " + name + "'s strands, if it has any) hang down under gravity. Off = the creature's own setting: they only trail behind when you move.",
                true, 0);
        }
    }
}

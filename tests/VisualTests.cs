/*
 * Checks WingsVisual, the component added to each player, through its Describe() text, the model
 * objects it places in the scene, and rig bones found by name with WingsVisual.FindDeep. Most
 * tests run about 110 frames after equipping before taking off. Remote players are imitated by
 * pointing a second player's ZNetView at the local player's ZDO, so WingsAccess reads the values
 * the local player wrote.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Wings.Tests
{
    public class VisualTests : Scene
    {
        /// <summary>
        /// Searches the whole hierarchy under the player for a bone with this name.
        /// </summary>
        private Transform Bone(string name) => WingsVisual.FindDeep(Player.transform, name);

        [Fact]
        public void WingsGrowTintedAtTheChestFlapAndShrinkAfterLanding()
        {
            Player.EquipItem("HelmetDrake");
            Frame.Run(110);
            TakeOff();
            Frame.Run(50);
            Assert.Contains("type=Hatchling active=True size=1 animFlying=True", Visual.Describe());
            GameObject wings = GameObject.Find("DontShoot_Wings_Hatchling");
            SkinnedMeshRenderer[] renderers = wings.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Only these two renderers of the model are enabled.
            Assert.Equal(new[] { "Hatchling", "Hatchling.001" }, renderers.Where(r => r.enabled).Select(r => r.name));
            // A 0.15 grey tint. 0.15 × 255 ≈ 38, which is the hex 26 seen later in the remote
            // colour string.
            Assert.Equal(new Color(0.15f, 0.15f, 0.15f), renderers[0].materials[0].GetColor("_Color"));
            Assert.Null(wings.GetComponent<CapsuleCollider>());
            // The model carries no CapsuleCollider, and exactly one Cloth, which is enabled.
            Assert.Equal(new[] { true }, wings.GetComponentsInChildren<Cloth>(true).Select(c => c.enabled));

            Transform left = WingsVisual.FindDeep(wings.transform, "Shoulder.l");
            Vector3 centre = (left.position + WingsVisual.FindDeep(wings.transform, "Shoulder.r").position) / 2f;
            // The midpoint of the two shoulders sits 0.3 above Spine2 and 0.009 behind it, to
            // within 1 mm.
            Assert.True(Vector3.Distance(centre, Bone("Spine2").position + new Vector3(0f, 0.3f, -0.009f)) < 0.001f);
            Quaternion pose = left.localRotation;
            Frame.Run(5);
            // The shoulder turns by more than a degree within five frames, so the wings are
            // flapping.
            Assert.True(Quaternion.Angle(pose, left.localRotation) > 1f);

            // Two presses three frames apart end the flight. After 150 frames on the ground the
            // wings have shrunk to size 0 and are hidden.
            Press("jump");
            Frame.Run(2);
            Press("jump");
            Frame.Run(150);
            Assert.Contains("active=False size=0", Visual.Describe());
            // ShowWingsOnGround brings them back at full size without the flying animation.
            PluginConfig.ShowWingsOnGround.Value = true;
            Frame.Run(50);
            Assert.Contains("active=True size=1 animFlying=False", Visual.Describe());
        }

        [Fact]
        public void AMissingModelIsLoggedOnceWhileOtherTypesStillBuildAndSwitch()
        {
            WingType volture = WingTypes.Get("Volture");
            // Prefab is a plain field, not a config entry, so Dispose's reset would not restore
            // it. The finally block restores it.
            string prefab = volture.Prefab;
            volture.Prefab = "NoSuchCreature";
            try
            {
                PluginConfig.EveryoneHasWings.Value = true;
                PluginConfig.WingType.Value = "Volture";
                string log = Captured(() => Frame.Run(250));
                // Over 250 frames the missing model is logged exactly once.
                Assert.Single(Regex.Matches(log, "Volture model .* not found"));
                Assert.Contains("build failed for Volture", Visual.Describe());
                PluginConfig.WingType.Value = "Hatchling";
                Frame.Run(110);
                Assert.StartsWith("type=Hatchling", Visual.Describe());
                PluginConfig.WingType.Value = "FallenValkyrie";
                Frame.Run(110);
                Assert.StartsWith("type=FallenValkyrie", Visual.Describe());
                // Switching types removes the previous type's model object.
                Assert.Null(GameObject.Find("DontShoot_Wings_Hatchling"));
            }
            finally
            {
                volture.Prefab = prefab;
            }
        }

        [Fact]
        public void EachEffectEventOfThePlayingClipSpawnsItsPrefabAtTheChest()
        {
            WingTypes.Get("Hatchling").Acceleration.Value = 1f;
            Player.EquipItem("HelmetDrake");
            Frame.Run(110);
            // With FlapSounds off, 100 frames of forward flight spawn no flap effect.
            PluginConfig.FlapSounds.Value = false;
            TakeOff();
            ZInput.Held.Add("forward");
            Frame.Run(100);
            Assert.Null(GameObject.Find("sfx_wingflap(Clone)"));
            PluginConfig.FlapSounds.Value = true;
            Frame.Run(100);
            GameObject fx = GameObject.Find("sfx_wingflap(Clone)");
            // Once sounds are on, the effect appears at the height of the Spine2 bone.
            Assert.Equal(Bone("Spine2").position.y, fx.transform.position.y, 3);
        }

        [Fact]
        public void LegsKeepTheFallingPoseWhileAttackingInFlight()
        {
            Player.EquipItem("HelmetDrake");
            TakeOff();
            Frame.Run(40);
            Transform leg = Bone("LeftUpLeg");
            // The leg pose is recorded after 40 frames of flight.
            Quaternion falling = leg.localRotation;
            Press("attack");
            Frame.Run(5);
            // Attacking leaves the leg within 0.1° of that pose. With the setting off, the next
            // attack turns it by more than 30°.
            Assert.True(Quaternion.Angle(falling, leg.localRotation) < 0.1f);
            Frame.Run(60);
            PluginConfig.FallingLegsWhileAttacking.Value = false;
            Press("attack");
            Assert.True(Quaternion.Angle(falling, leg.localRotation) > 30f);
        }

        [Fact]
        public void AnotherPlayersWingsAreShownFromItsZdo()
        {
            Player remote = Spawn("Remote");
            ZNetView nview = remote.GetComponent<ZNetView>();
            // Sharing the local player's ZDO lets the remote visual show everything the local
            // player writes.
            nview.m_zdo = Player.GetComponent<ZNetView>().GetZDO();
            Player.EquipItem("HelmetDrake");
            Frame.Run(110);
            TakeOff();
            Frame.Run(50);
            string shown = remote.GetComponent<WingsVisual>().Describe();
            Assert.StartsWith("type=Hatchling active=True size=1 animFlying=True", shown);
            // #26 is the 0.15 grey tint in hex.
            Assert.EndsWith("color=#262626FF", shown);
            // A colour string written to the ZDO is read back by ColorOf as the colour for that
            // player.
            nview.GetZDO().Set(WingsAccess.ZdoColor, "00FF00");
            Assert.Equal(new Color(0f, 1f, 0f), WingsAccess.ColorOf(remote, WingTypes.Get("Hatchling")));

            // Without a ZDO the player has no wings and is not flying, the type falls back to the
            // first entry of WingTypes.All, and the colour is white even for Volture.
            nview.m_zdo = null;
            Assert.False(WingsAccess.HasWings(remote) || WingsAccess.IsFlying(remote));
            Assert.Equal(WingTypes.All[0], WingsAccess.TypeOf(remote));
            Assert.Equal(Color.white, WingsAccess.ColorOf(remote, WingTypes.Get("Volture")));
        }
    }
}

/*
 * Checks which wing type a player wears and how flight behaves, all through the Scene harness:
 * input is simulated by adding action names to ZInput.Held, time moves with Frame.Run, and
 * assertions read the Rigidbody, stamina, Flight.IsFlying and captured log text. Config entries
 * are changed partway through tests and take effect on the following frames, and Scene.Dispose
 * restores every entry afterwards. HighFallTests starts the player 20 units up so stamina can be
 * watched during a long fall.
 */
using UnityEngine;
using Xunit;

namespace Wings.Tests
{
    public class FlightTests : Scene
    {
        /// <summary>
        /// Read fresh on every access, so each assertion sees the velocity left by the most recent
        /// frame.
        /// </summary>
        private Vector3 Velocity => Player.GetComponent<Rigidbody>().linearVelocity;

        /// <summary>
        /// One frame runs first so that equipment, status effects, food and config changed since
        /// the last call are applied before the worn type is read. A null type gives null.
        /// </summary>
        private string Worn()
        {
            Frame.Run();
            return WingsAccess.LocalWingType(Player)?.Id;
        }

        [Fact]
        public void TheHighestPriorityUnlockIsWorn()
        {
            // A fresh player has no unlocking item, so no type is worn.
            Assert.Null(Worn());
            Player.EquipItem("HelmetDrake");
            Assert.Equal("Hatchling", Worn());
            // Volture is now unlocked through the Rested status effect, yet Hatchling stays worn,
            // so Hatchling outranks Volture here.
            WingTypes.Get("Volture").UnlockItems.Value = "Rested";
            Player.GetSEMan().AddStatusEffect("Rested");
            Assert.Equal("Hatchling", Worn());
            // The unlock list is split on commas with blanks trimmed and the empty middle entry
            // ignored, so eating Honey matches the third entry. FallenValkyrie then outranks
            // Hatchling.
            WingTypes.Get("FallenValkyrie").UnlockItems.Value = " CookedMeat, ,Honey";
            Player.EatFood("Honey");
            Assert.Equal("FallenValkyrie", Worn());
            // EveryoneHasWings plus a chosen WingType overrides the unlock-based choice.
            PluginConfig.EveryoneHasWings.Value = true;
            PluginConfig.WingType.Value = "Volture";
            Assert.Equal("Volture", Worn());
        }

        [Fact]
        public void AnUnlockMatchesAnyCaseAndATieKeepsTheFirstType()
        {
            // Lowercase "rested" still matches the "Rested" effect, so matching ignores case.
            WingTypes.Get("Volture").UnlockItems.Value = "rested";
            WingTypes.Get("Volture").Priority.Value = 2;
            Player.GetSEMan().AddStatusEffect("Rested");
            Assert.Equal("Volture", Worn());
            // With both Volture (priority 2) and Hatchling unlocked, the assertion expects
            // Hatchling, the type listed earlier.
            Player.EquipItem("HelmetDrake");
            Assert.Equal("Hatchling", Worn());
        }

        [Fact]
        public void JumpInTheAirWithWingsTakesOffForItsStamina()
        {
            Player.EquipItem("HelmetDrake");
            // The first jump, made from the ground, is the game's own jump. Ten frames later the
            // second press happens in the air and takes off.
            Press("jump");
            Frame.Run(10);
            float stamina = Player.GetStamina();
            Press("jump");
            Assert.True(Flight.IsFlying);
            // Takeoff costs about 10 stamina. The range allows up to 0.1 more.
            Assert.InRange(stamina - Player.GetStamina(), 10f, 10.1f);
            Assert.False(Player.GetComponent<Rigidbody>().useGravity);
        }

        [Fact]
        public void WithoutWingsOrStaminaOrInTheAirJumpStaysTheGamesJump()
        {
            // Without wings the mid-air press does not take off.
            TakeOff();
            Assert.False(Flight.IsFlying);
            Frame.Run(100);
            Player.EquipItem("HelmetDrake");
            // With wings, a press on the ground is still a normal jump, which gives an upward
            // speed above 7.
            Press("jump");
            Assert.False(Flight.IsFlying);
            Assert.True(Velocity.y > 7f);
            Frame.Run(10);
            // 9 stamina is below the roughly 10 that takeoff costs, so the mid-air press leaves
            // gravity on.
            Player.m_stamina = 9f;
            Press("jump");
            Assert.False(Flight.IsFlying);
            Assert.True(Player.GetComponent<Rigidbody>().useGravity);
        }

        [Fact]
        public void FlyingEasesTowardTheKeysSpeedClimbsAndDrainsStamina()
        {
            Player.EquipItem("HelmetDrake");
            TakeOff();
            float height = Player.transform.position.y;
            float stamina = Player.GetStamina();
            // Forward, jump and dodge are held together for 50 frames of flight.
            ZInput.Held.UnionWith(new[] { "forward", "jump", "dodge" });
            Frame.Run(50);
            // Forward speed settles just under 4, reached gradually rather than in a single frame.
            Assert.InRange(Velocity.z, 3.9f, 4.0f);
            Assert.True(Velocity.y > 0f && Player.transform.position.y > height);
            // Flying drains about 2 stamina over 50 frames, roughly 0.04 per frame.
            Assert.InRange(stamina - Player.GetStamina(), 1.98f, 2.02f);
            // m_maxAirAltitude is kept at most 0.2 below the current height while climbing.
            Assert.InRange(Player.transform.position.y - Player.m_maxAirAltitude, 0f, 0.2f);
        }

        [Fact]
        public void WalkSprintDescentAndBrakingEachSetTheirSpeed()
        {
            WingType hatchling = WingTypes.Get("Hatchling");
            // Acceleration 1 makes speed reach its target within a single frame, and Deceleration
            // 0.5 halves the excess in one frame, which makes the later speeds exact.
            hatchling.Acceleration.Value = 1f;
            hatchling.Deceleration.Value = 0.5f;
            Player.EquipItem("HelmetDrake");
            TakeOff();
            ZInput.Held.UnionWith(new[] { "forward", "run" });
            Frame.Run();
            // Forward with run held gives 10 after one frame.
            Assert.Equal(10f, Velocity.z, 3);
            hatchling.SprintMultiplier.Value = 2f;
            float stamina = Player.GetStamina();
            Frame.Run(50);
            // With SprintMultiplier 2, the same keys give 10 × 2 = 20.
            Assert.Equal(20f, Velocity.z, 3);
            // These 50 frames cost about 1 stamina.
            Assert.InRange(stamina - Player.GetStamina(), 0.98f, 1.02f);
            ZInput.Held.Remove("forward");
            // Releasing forward at Deceleration 0.5 takes 20 down to 10 in one frame.
            Frame.Run();
            Assert.Equal(10f, Velocity.z, 3);
            Frame.Run(30);
            ZInput.Held.Add("forward");
            Press("walk");
            // Forward with walk pressed gives 8.
            Assert.Equal(8f, Velocity.z, 3);
            ZInput.Held.Add("crouch");
            Frame.Run();
            // Holding crouch gives a descent speed of 6.
            Assert.Equal(-6f, Velocity.y, 3);
        }

        [Fact]
        public void ADoubleTapLandingEmptyStaminaOrAnErrorEndsTheFlight()
        {
            // Debug logging writes each "Flight stopped" reason to the console, where Captured can
            // read it.
            PluginConfig.DebugLogging.Value = true;
            Player.EquipItem("HelmetDrake");
            TakeOff();
            Frame.Run(3);
            // This press comes four frames after the takeoff press and does not end the flight.
            // Two presses six frames apart, below, do end it.
            Press("jump");
            Assert.True(Flight.IsFlying);
            Frame.Run(30);
            Press("jump");
            Frame.Run(5);
            Assert.Contains("Flight stopped: double-tap", Captured(() => Press("jump")));
            Assert.True(Player.GetComponent<Rigidbody>().useGravity);

            // 150 frames let the player fall and land before the next takeoff.
            Frame.Run(150);
            WingTypes.Get("Hatchling").Acceleration.Value = 1f;
            // With LandOnTouch off, descending onto the ground keeps the flight going. Turning it
            // back on ends the flight on the next frame.
            PluginConfig.LandOnTouch.Value = false;
            TakeOff();
            ZInput.Held.Add("crouch");
            Frame.Run(50);
            Assert.True(Player.IsOnGround() && Flight.IsFlying);
            PluginConfig.LandOnTouch.Value = true;
            Assert.Contains("Flight stopped: landed", Captured(() => Frame.Run()));
            ZInput.Held.Clear();

            TakeOff();
            // At about 0.04 stamina per frame, 0.1 runs out within the five frames.
            Player.m_stamina = 0.1f;
            Assert.Contains("Flight stopped: out of stamina", Captured(() => Frame.Run(5)));

            Player.m_stamina = 100f;
            Frame.Run(100);
            TakeOff();
            // Removing the unlocking item mid-flight makes Character.UpdateWalking throw. The test
            // expects the exception to be logged and the flight to stop with reason "error".
            Player.UnequipItem("HelmetDrake");
            string log = Captured(() => Frame.Run(2));
            Assert.Contains("Character.UpdateWalking: System.NullReferenceException", log);
            Assert.Contains("Flight stopped: error", log);
            Assert.False(Flight.IsFlying);
        }
    }

    public class HighFallTests : Scene
    {
        /// <summary>
        /// The player spawns 20 units up, which leaves about 100 frames of falling.
        /// </summary>
        public HighFallTests() : base(20f)
        {
        }

        [Fact]
        public void StaminaDoesNotRegenerateInTheAirAndDoesAfterLanding()
        {
            // Stamina stays at exactly 50 through 95 frames in the air and for the first frames
            // after touching down, then rises within the next 60 frames.
            Player.UseStamina(50f);
            Frame.Run(95);
            Assert.False(Player.IsOnGround());
            Assert.Equal(50f, Player.GetStamina());
            Frame.Run(10);
            Assert.True(Player.IsOnGround());
            Assert.Equal(50f, Player.GetStamina());
            Frame.Run(60);
            Assert.True(Player.GetStamina() > 50f);

            // With the setting off, stamina regenerates during a second fall from 20 units.
            PluginConfig.NoStaminaRegenInAir.Value = false;
            Player.transform.position = new Vector3(0f, 20f, 0f);
            Player.UseStamina(50f);
            float stamina = Player.GetStamina();
            Frame.Run(95);
            Assert.False(Player.IsOnGround());
            Assert.True(Player.GetStamina() > stamina);
        }
    }
}

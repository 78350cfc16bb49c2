/*
 * The local player's flight. OnControls sees the player's input every physics tick (through the
 * SetControls patch): a Jump press in the air with wings and enough stamina takes off, two presses
 * within DoubleTapWindow end the flight, and while flying jump, crouch and dodge are kept from the
 * player. Motion replaces the walk while flying: the velocity eases toward the speed the keys ask
 * for, gravity is off, stamina drains, and the fall height starts again from the current height.
 */
using UnityEngine;

namespace Wings
{
    internal static class Flight
    {
        public static bool IsFlying { get; private set; }

        private static bool _jumpHeld;
        private static bool _crouchHeld;
        /// <summary>Time of the last Jump press in flight; the take-off press does not count.</summary>
        private static float _lastJumpPress;

        public static void OnControls(Player player, ref bool jump, ref bool crouch, ref bool dodge)
        {
            bool pressed = jump && !_jumpHeld;
            _jumpHeld = jump;
            _crouchHeld = crouch;
            if (IsFlying)
            {
                if (pressed && Time.time - _lastJumpPress <= PluginConfig.DoubleTapWindow.Value)
                {
                    Stop(player, "double-tap");
                }
                else if (pressed)
                {
                    _lastJumpPress = Time.time;
                }
            }
            else if (pressed && !player.IsOnGround() && !player.IsSwimming() && !player.IsAttached() && !player.IsDead())
            {
                TakeOff(player);
            }
            if (IsFlying)
            {
                jump = false;
                crouch = false;
                dodge = false;
            }
            WingsAccess.WriteZdo(player);
        }

        private static void TakeOff(Player player)
        {
            WingType type = WingsAccess.LocalWingType(player);
            if (type == null || player.GetStamina() < type.TakeOffStamina.Value)
            {
                return;
            }
            player.UseStamina(type.TakeOffStamina.Value);
            player.GetComponent<Rigidbody>().useGravity = false;
            _lastJumpPress = float.NegativeInfinity;
            IsFlying = true;
            Log.Debug("Take-off with " + type.Id + " wings");
        }

        public static void Motion(Player player, float dt)
        {
            if (PluginConfig.LandOnTouch.Value && player.IsOnGround())
            {
                Stop(player, "landed");
                return;
            }
            WingType type = WingsAccess.LocalWingType(player);
            bool sprint = player.m_run && type.SprintMultiplier.Value > 0f;
            Vector3 target = player.m_moveDir * ((player.m_walk ? type.SlowSpeed : type.FastSpeed) * (sprint ? type.SprintMultiplier.Value : 1f));
            target.y = _jumpHeld ? type.VerticalSpeed.Value : _crouchHeld ? -type.VerticalSpeed.Value : 0f;

            Rigidbody body = player.GetComponent<Rigidbody>();
            float rate = body.linearVelocity.magnitude > target.magnitude ? type.Deceleration.Value : type.Acceleration.Value;
            body.linearVelocity = Vector3.Lerp(body.linearVelocity, target, rate);
            body.useGravity = false;
            player.m_maxAirAltitude = player.transform.position.y;

            player.UseStamina((sprint ? type.SprintStaminaDrain.Value : type.StaminaDrain.Value) * dt);
            if (player.GetStamina() <= 0f)
            {
                Stop(player, "out of stamina");
            }
        }

        public static void Stop(Player player, string reason)
        {
            if (!IsFlying)
            {
                return;
            }
            IsFlying = false;
            player.GetComponent<Rigidbody>().useGravity = true;
            Log.Debug("Flight stopped: " + reason);
        }
    }
}

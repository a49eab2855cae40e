using System;

namespace PickaxeCam
{
    internal static class CameraMath
    {
        internal static float Clamp(float value, float fallback, float min, float max)
        {
            // NaN or infinity gives the fallback; any other value is kept inside [min, max].
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        internal static float PickaxeCameraRange(float baseRange, float minimum, float multiplier)
        {
            // The base (minimum to 25 m) times the multiplier (1 to 2), then doubled: 25 x 2 x 2 = 100 m.
            return Clamp(baseRange, minimum, minimum, 25f) * Clamp(multiplier, 1f, 1f, 2f) * 2f;
        }

        internal static bool ControllerToggleEligible(bool enabled, bool available, bool blockingMenu, bool active, bool hasPickaxe)
        {
            // A blocking menu stops the chord only from entering; it may always leave.
            return enabled && available && hasPickaxe && (!blockingMenu || active);
        }

        internal static void NormalizeInput(ref float x, ref float y, ref float z)
        {
            // Only a vector longer than 1 is scaled down, so a half-pushed stick stays slow.
            ClampToSphere(ref x, ref y, ref z, 1f);
        }

        internal static MovementVector ViewRelativeMovement(float yaw, float pitch, float strafe, float vertical, float depth)
        {
            // Unity's convention: yaw 0 looks along +z and a positive pitch looks down. Strafing
            // stays on the ground plane, vertical follows world up, depth follows the view.
            double y = yaw * Math.PI / 180.0, p = pitch * Math.PI / 180.0;
            float sinYaw = (float)Math.Sin(y), cosYaw = (float)Math.Cos(y), sinPitch = (float)Math.Sin(p), cosPitch = (float)Math.Cos(p);
            return new MovementVector(
                strafe * cosYaw + depth * sinYaw * cosPitch,
                vertical - depth * sinPitch,
                -strafe * sinYaw + depth * cosYaw * cosPitch);
        }

        internal static void ClampToSphere(ref float x, ref float y, ref float z, float radius)
        {
            // A point outside the sphere is pulled back onto it along its own direction.
            float length = (float)Math.Sqrt(x * x + y * y + z * z);
            if (length <= radius || length == 0f) return;
            float scale = radius / length;
            x *= scale;
            y *= scale;
            z *= scale;
        }
    }

    internal struct MovementVector
    {
        internal readonly float X, Y, Z;
        internal MovementVector(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    internal sealed class CameraToggleInput
    {
        // A keyboard press made while it may not toggle waits this long for a frame where it may.
        private const float PendingWindow = 0.25f;
        private int _frame = -1;
        private bool _pending, _chordSpent;
        private float _pendingAge;

        internal bool HasPendingKeyboard => _pending;

        internal bool Step(int frame, bool keyboardPressed, bool keyboardAllowed, bool leftStick, bool rightStick,
            bool chordEligible, float deltaTime)
        {
            // At most one toggle a frame, whichever caller steps first.
            if (frame == _frame) return false;
            _frame = frame;
            // The chord counts again only once both stick buttons are up.
            if (!leftStick && !rightStick) _chordSpent = false;
            if (_pending)
            {
                _pendingAge += deltaTime;
                if (_pendingAge > PendingWindow) _pending = false;
            }
            if (keyboardPressed)
            {
                _pending = true;
                _pendingAge = 0f;
            }
            if (_pending && keyboardAllowed)
            {
                _pending = false;
                return true;
            }
            if (leftStick && rightStick && chordEligible && !_chordSpent)
            {
                _chordSpent = true;
                return true;
            }
            return false;
        }

        internal void CancelPending() { _pending = false; }

        internal void Reset(bool requireRelease)
        {
            // With requireRelease, buttons still held when focus or the player comes back do not toggle.
            _pending = false;
            _chordSpent = requireRelease;
        }
    }
}

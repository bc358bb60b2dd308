using UnityEngine;

namespace TALRONOR.Core.Camera
{
    /// <summary>
    /// Ajustes de movimiento de la cámara: velocidad, multiplicador rápido y si avanzar sigue la mirada.
    /// </summary>
    internal struct RigSettings
    {
        public float Speed;
        public float FastMultiplier;
        public bool MoveRelativeToView;
    }

    /// <summary>
    /// Pure math for the free-flight camera. It works on Vector3/Quaternion and scalars only; input, the
    /// Camera component and game state are owned by the caller.
    ///
    /// Coordinate convention:
    ///   yaw   - degrees, about the world Y axis (0 = +Z / north), increasing turns to +X (east);
    ///   pitch - degrees, POSITIVE = looking DOWN (matches Camera.transform.rotation.eulerAngles.x),
    ///           limited so the view can never flip past vertical.
    /// </summary>
    internal sealed class CameraRig
    {
        // ---- state (mutated by the caller) ----
        public float Yaw;                 // degrees
        public float Pitch;               // degrees, + = down
        public Vector3 Position;          // world position of the camera
        public Vector3 Velocity;          // smoothed movement velocity (world units / s)

        public const float MaxPitch = 89f; // pitch cap so we never go over the pole

        // ---- directions (pure) ----

        /// <summary>Unit forward vector from yaw (deg) and pitch (deg, + = down).</summary>
        public static Vector3 Forward(float yawDeg, float pitchDeg)
        {
            float yaw = yawDeg * Mathf.Deg2Rad;
            float pitch = pitchDeg * Mathf.Deg2Rad;
            float cp = Mathf.Cos(pitch);
            // Y is negated because positive pitch looks down; at pitch 0 and yaw 90 the result is
            // (1, 0, 0).
            return new Vector3(Mathf.Sin(yaw) * cp, -Mathf.Sin(pitch), Mathf.Cos(yaw) * cp);
        }

        /// <summary>Horizontal (XZ) forward for a given yaw, normalised — used for WASD when not moving-with-view.</summary>
        public static Vector3 FlatForward(float yawDeg)
        {
            float yaw = yawDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
        }

        /// <summary>Right vector in the horizontal plane (perpendicular to forward on XZ).</summary>
        public static Vector3 Right(float yawDeg)
        {
            float yaw = yawDeg * Mathf.Deg2Rad;
            // This is FlatForward turned 90 degrees clockwise seen from above; yaw 0 gives +X.
            return new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
        }

        /// <summary>Forward the camera currently looks (view direction) — uses full pitch.</summary>
        public Vector3 ForwardVector { get { return Forward(Yaw, Pitch); } }

        /// <summary>World rotation for the camera (yaw/pitch convention above).</summary>
        public Quaternion Rotation { get { return Quaternion.Euler(Pitch, Yaw, 0f); } }

        /// <summary>Sets position and view direction directly.</summary>
        public void Reset(Vector3 position, Vector3 forward)
        {
            Position = position;
            Velocity = Vector3.zero;
            SetFromDirection(forward);
        }

        /// <summary>Orientation (yaw/pitch) from a raw forward vector; a zero vector resets both to 0.</summary>
        public void SetFromDirection(Vector3 forward)
        {
            // A vector this short has no usable direction and Normalize would give zero.
            if (forward.sqrMagnitude < 1e-8f)
            {
                Yaw = 0f;
                Pitch = 0f;
                return;
            }

            forward.Normalize();
            Yaw = Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f);
            // Asin gets a clamped input so rounding just above 1 cannot produce NaN.
            Pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg, -MaxPitch, MaxPitch);
        }

        // ---- per-frame application ----

        /// <summary>Updates yaw/pitch from accumulated mouse deltas. Pitch is inverted (mouse up = look up).</summary>
        public void ApplyLook(Vector2 delta)
        {
            Yaw = Mathf.Repeat(Yaw + delta.x, 360f);
            // Subtracting delta.y makes mouse up lower pitch, which looks up.
            Pitch = Mathf.Clamp(Pitch - delta.y, -MaxPitch, MaxPitch);
        }

        /// <summary>
        /// Computes the desired velocity from input: horizontal WASD (relative to view or to flat) plus vertical
        /// EQ, scaled by speed (Shift multiplies). The result is later smoothed in <see cref="Integrate"/>.
        /// </summary>
        public Vector3 DesiredVelocity(Vector3 move, float vertical, bool fast, RigSettings settings)
        {
            Vector3 forward = settings.MoveRelativeToView ? Forward(Yaw, Pitch) : FlatForward(Yaw);
            Vector3 dir = Right(Yaw) * Mathf.Clamp(move.x, -1f, 1f)
                        + forward * Mathf.Clamp(move.z, -1f, 1f)
                        + Vector3.up * Mathf.Clamp(vertical, -1f, 1f);
            // Diagonal input is clamped to unit length so combined axes are no faster than one,
            // while a partial stick still moves slower.
            if (dir.sqrMagnitude > 1f)
            {
                dir.Normalize();
            }

            // A multiplier below 1 is raised to 1 so fast is never slower, and a negative speed
            // becomes 0.
            float speed = Mathf.Max(0f, settings.Speed) * (fast ? Mathf.Max(1f, settings.FastMultiplier) : 1f);
            return dir * speed;
        }

        /// <summary>
        /// Eases <see cref="Velocity"/> toward <paramref name="desiredVelocity"/> (frame-rate independent) and
        /// integrates position. <paramref name="smoothing"/> is the time constant in seconds: 0 = instant,
        /// larger = floatier (reaches ~63% of the target velocity after that many seconds).
        /// </summary>
        public void Integrate(Vector3 desiredVelocity, float dt, float smoothing)
        {
            if (dt <= 0f)
            {
                return;
            }

            // An exponential blend is independent of frame rate: with smoothing 0.1 and dt 0.1, k
            // is about 0.63.
            float k = smoothing <= 0f ? 1f : 1f - Mathf.Exp(-dt / smoothing);
            Velocity = Vector3.Lerp(Velocity, desiredVelocity, k);
            // Position uses the already-smoothed velocity, so movement starts and stops gradually.
            Position += Velocity * dt;
        }

        /// <summary>
        /// Keeps a position within <paramref name="radius"/> of <paramref name="center"/> (the area-limit option).
        /// </summary>
        public static Vector3 ClampToSphere(Vector3 pos, Vector3 center, float radius)
        {
            Vector3 offset = pos - center;
            float max = Mathf.Max(0f, radius);
            float sqr = offset.sqrMagnitude;
            // Squared lengths avoid a square root for the usual case inside the sphere.
            if (sqr <= max * max)
            {
                return pos;
            }

            // A negative radius counts as 0, so any offset snaps to the center.
            return center + offset.normalized * max;
        }
    }
}

using UnityEngine;

namespace TALRONOR.Core.Camera
{
    /// <summary>
    /// Ajustes de movimiento de la cámara orbital: velocidad, multiplicador rápido y si avanzar sigue la mirada.
    /// </summary>
    internal struct RigSettings
    {
        public float Speed;
        public float FastMultiplier;
        public bool MoveRelativeToView;
    }

    internal sealed class CameraRig
    {
        /// <summary>
        /// Kept below 90 so the view never points straight up or down, where yaw is undefined.
        /// </summary>
        public const float MaxPitch = 89f;

        public float Yaw;
        public float Pitch;
        public Vector3 Position;
        public Vector3 Velocity;

        /// <summary>Dirección de mirada en grados → vector unitario. Pitch positivo mira hacia abajo.</summary>
        public static Vector3 Forward(float yawDeg, float pitchDeg)
        {
            var yaw = yawDeg * Mathf.Deg2Rad;
            var pitch = pitchDeg * Mathf.Deg2Rad;
            var cosP = Mathf.Cos(pitch);
            // Yaw 0 looks along +Z and yaw 90 along +X. A pitch of 30 gives y = -0.5, looking
            // down.
            return new Vector3(Mathf.Sin(yaw) * cosP, -Mathf.Sin(pitch), Mathf.Cos(yaw) * cosP);
        }

        /// <summary>Las direcciones "de andar" siguen siendo horizontales aunque la mirada se incline.</summary>
        public static Vector3 FlatForward(float yawDeg)
        {
            var yaw = yawDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
        }

        public static Vector3 Right(float yawDeg)
        {
            var yaw = yawDeg * Mathf.Deg2Rad;
            // Points to the right of FlatForward: yaw 0 gives +X.
            return new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
        }

        public Vector3 ForwardVector => Forward(Yaw, Pitch);
        /// <summary>
        /// Agrees with Forward: a positive Euler X angle tilts the view down.
        /// </summary>
        public Quaternion Rotation => Quaternion.Euler(Pitch, Yaw, 0f);

        public void Reset(Vector3 position, Vector3 forward)
        {
            Position = position;
            Velocity = Vector3.zero;
            SetFromDirection(forward);
        }

        /// <summary>Llevarlo a la vista actual al activar evita el latigazo entre el punto de vista del juego y el nuestro.</summary>
        public void SetFromDirection(Vector3 forward)
        {
            // A zero vector has no direction, so the view falls back to level, facing +Z.
            if (forward.sqrMagnitude < 1e-8f)
            {
                Yaw = 0f;
                Pitch = 0f;
                return;
            }
            forward.Normalize();
            // For example, forward (-1,0,0) gives atan2 of -90, which wraps to 270.
            Yaw = Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f);
            // Inverse of Forward's y = -sin(pitch), clamped to the same pitch limit.
            Pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg, -MaxPitch, MaxPitch);
        }

        /// <summary>Raton: dx negativo mira a la izquierda, dy negativo hace descender la mirada.</summary>
        public void ApplyLook(Vector2 delta)
        {
            Yaw = Mathf.Repeat(Yaw + delta.x, 360f);
            Pitch = Mathf.Clamp(Pitch - delta.y, -MaxPitch, MaxPitch);
        }

        /// <summary>Dirección pedida por el teclado, relativa a la vista o plana según los ajustes; subir y bajar son siempre los del mundo, no de la cámara.</summary>
        public Vector3 DesiredVelocity(Vector3 move, float vertical, bool fast, RigSettings settings)
        {
            var forward = settings.MoveRelativeToView ? Forward(Yaw, Pitch) : FlatForward(Yaw);
            var wish = Right(Yaw) * Mathf.Clamp(move.x, -1f, 1f)
                     + forward * Mathf.Clamp(move.z, -1f, 1f)
                     + Vector3.up * Mathf.Clamp(vertical, -1f, 1f);
            // Normalized only when longer than 1. Diagonals are not faster, since (1,0,1) drops
            // from 1.41 to 1, while partial input stays proportional.
            if (wish.sqrMagnitude > 1f)
            {
                wish.Normalize();
            }
            // A negative speed becomes 0, and a multiplier below 1 counts as 1.
            var speed = Mathf.Max(0f, settings.Speed) * (fast ? Mathf.Max(1f, settings.FastMultiplier) : 1f);
            return wish * speed;
        }

        /// <summary>Acelera y frena con suavidad; suavizar cero deja la respuesta directa.</summary>
        public void Integrate(Vector3 desiredVelocity, float dt, float smoothing)
        {
            // Zero or negative dt changes nothing and avoids dividing by zero below.
            if (dt <= 0f)
            {
                return;
            }
            // Independent of frame rate: with smoothing 0.1 and dt 0.1, t is about 0.63 of the
            // gap.
            var t = smoothing <= 0f ? 1f : 1f - Mathf.Exp(-dt / smoothing);
            Velocity = Vector3.Lerp(Velocity, desiredVelocity, t);
            Position += Velocity * dt;
        }

        /// <summary>
        /// Mantiene la posición dentro del radio alrededor del centro. Dentro del radio, cualquier eje queda libre.
        /// </summary>
        public static Vector3 ClampToSphere(Vector3 pos, Vector3 center, float radius)
        {
            Vector3 offset = pos - center;
            float maxRadius = Mathf.Max(0f, radius);
            if (offset.sqrMagnitude <= maxRadius * maxRadius)
            {
                return pos;
            }

            // For example, center at the origin, radius 10, pos (20,0,0) gives (10,0,0). A
            // negative radius acts as 0 and returns the center.
            return center + (offset.normalized * maxRadius);
        }
    }
}

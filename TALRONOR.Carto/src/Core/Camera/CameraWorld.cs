using UnityEngine;

namespace TALRONOR.Core.Camera
{
    internal static class CameraWorld
    {
        public const float CollisionRadius = 0.25f;

        /// <summary>
        /// Origen desde el que cuelga el radio de órbita: el ojo del jugador (<c>Character.m_eye</c>).
        /// Si no existe, se usa la altura del pecho.
        /// </summary>
        public static Vector3 Anchor(Player player)
        {
            var eye = player.m_eye;
            // Falls back to 1.6 m above the player's root position.
            return eye != null ? eye.position : player.transform.position + Vector3.up * 1.6f;
        }

        /// <summary>
        /// Acota el destino al radio alrededor del ancla, lo levanta sobre suelo y agua, vuelve a acotarlo con un metro
        /// de margen y recorta el tramo contra lo que bloquea la cámara. Si el punto de partida está dentro de algo, el
        /// tramo sale del ancla.
        /// </summary>
        public static Vector3 Constrain(Vector3 from, Vector3 to, Vector3 anchor,
                                        float maxDistance, float clearance, GameCamera cam)
        {
            var capped = CameraRig.ClampToSphere(to, anchor, maxDistance);
            var lifted = Lift(capped, clearance, cam);
            // Lift can push the point past the radius, so the second clamp allows 1 m of slack to
            // let the lift win near the limit.
            lifted = CameraRig.ClampToSphere(lifted, anchor, maxDistance + 1f);
            var mask = cam.m_blockCameraMask;
            // A sphere cast starting inside a collider does not report it, so the cast restarts
            // from the anchor instead.
            var start = Overlaps(from, mask) ? anchor : from;
            return Collide(start, lifted, mask);
        }

        /// <summary>
        /// Empuja el punto por encima del terreno y de la superficie del agua, con la distancia mínima al agua de la
        /// cámara del juego.
        /// </summary>
        public static Vector3 Lift(Vector3 pos, float clearance, GameCamera cam)
        {
            clearance = Mathf.Max(0f, clearance);
            var zones = ZoneSystem.instance;
            if (zones != null && zones.GetGroundHeight(pos, out var ground))
            {
                pos.y = Mathf.Max(pos.y, ground + clearance);
            }
            // Returns a very low value where there is no liquid, hence the -9000 check below.
            var water = Floating.GetLiquidLevel(pos, 1f, LiquidType.All);
            // Interiors ignore the global sea level.
            if (zones != null && !Character.InInterior(pos))
            {
                water = Mathf.Max(water, zones.m_waterLevel);
            }
            if (water > -9000f)
            {
                pos.y = Mathf.Max(pos.y, water + Mathf.Max(clearance, cam.m_minWaterDistance));
            }
            return pos;
        }

        public static bool Overlaps(Vector3 pos, LayerMask mask)
        {
            // 0.225 is below CollisionRadius 0.25, so a point that Collide just stopped short is
            // not reported as overlapping.
            return Physics.CheckSphere(pos, 0.225f, mask,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>Recorta el tramo en el primer obstáculo de la máscara.</summary>
        public static Vector3 Collide(Vector3 from, Vector3 to, LayerMask mask)
        {
            var path = to - from;
            var distance = path.magnitude;
            // A near-zero step has no direction to cast along.
            if (distance < 1e-5f)
            {
                return to;
            }
            var dir = path / distance;
            if (!Physics.SphereCast(from, CollisionRadius, dir, out var hit, distance, mask,
                                    QueryTriggerInteraction.Ignore))
            {
                return to;
            }
            // Stops 2 cm short of the hit so the next cast does not start touching it, and never
            // moves backwards.
            return from + dir * Mathf.Max(0f, hit.distance - 0.02f);
        }
    }
}

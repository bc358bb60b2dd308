/*
 * Snapshots who dealt a hit to the player into a plain record that outlives the attacker object.
 * From reads a live Character, and FromZdo rebuilds the same fields from the networked object and
 * its prefab once that character is gone. CopyTo then pours either result into a DeathReport. Both
 * builders stamp Time with the game clock, which DotTracker compares against its windows.
 */
namespace TALRONOR.Stats.Deaths
{
    using UnityEngine;

    /// <summary>
    /// Quién mató al jugador, capturado <i>mientras sigue vivo</i>: al morir,
    /// <c>HitData.GetAttacker</c> puede devolver ya null.
    /// </summary>
    internal sealed class AttackerInfo
    {
        public string Attacker = string.Empty;
        public int Level;
        public DeathFlags Flags;
        public string KillerName = string.Empty;
        public float Time;

        /// <summary>
        /// Attacker, level and killer name are overwritten, but flags are ORed, so marks already on
        /// the report (Environment, Pushed, Dot) survive the copy; Time is not copied.
        /// </summary>
        public void CopyTo(DeathReport report)
        {
            report.Attacker = Attacker;
            report.Level = Level;
            report.Flags |= Flags;
            report.KillerName = KillerName;
        }

        public static AttackerInfo From(Character attacker, Player victim)
        {
            // Null means no live attacker; DeathCapture then tries FromZdo when the hit still
            // names one.
            if (attacker == null) return null;

            AttackerInfo info = new AttackerInfo { Time = UnityEngine.Time.time };

            // The self check runs before the Player cast so a player who hurts themselves is
            // marked Self, never as a Player kill under their own name.
            if (victim != null && attacker == victim)
            {
                info.Flags = DeathFlags.Self;
                return info;
            }

            Player killer = attacker as Player;
            if (killer != null)
            {
                info.Flags = DeathFlags.Player;
                info.KillerName = killer.GetPlayerName();
                return info;
            }

            // Only non-player characters reach here.
            info.Attacker = attacker.m_name ?? string.Empty;
            info.Level = attacker.GetLevel();
            if (attacker.IsBoss()) info.Flags |= DeathFlags.Boss;
            try
            {
                if (attacker.IsTamed())
                {
                    info.Flags |= DeathFlags.Tamed;
                    // The pet name comes from the synced object data and is read only while the
                    // view is valid.
                    ZNetView nview = attacker.m_nview;
                    if (nview != null && nview.IsValid())
                    {
                        info.KillerName = nview.GetZDO().GetString(ZDOVars.s_tamedName, "");
                    }
                }
            }
            catch (System.Exception)
            {
                // Sin nombre de mascota el resto del motivo sigue valiendo.
            }

            return info;
        }

        /// <summary>
        /// Quién mató pero ya destruido: lo resuelve por el ZDO y el prefab.
        /// </summary>
        public static AttackerInfo FromZdo(ZDOID id, Player victim)
        {
            // An empty id, or a missing ZDOMan or ZNetScene, leaves nothing to resolve.
            if (id.IsNone() || ZDOMan.instance == null || ZNetScene.instance == null) return null;

            // Same self rule as From, decided by id alone, before any lookup.
            if (victim != null && id == victim.GetZDOID())
            {
                return new AttackerInfo { Flags = DeathFlags.Self, Time = UnityEngine.Time.time };
            }

            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return null;

            // The prefab supplies static traits (name, boss, whether it is a Player), while the
            // ZDO supplies per-instance values such as level, which defaults to 1 when unset.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            Character original = prefab != null ? prefab.GetComponent<Character>() : null;
            if (original == null) return null;

            AttackerInfo info = new AttackerInfo { Time = UnityEngine.Time.time };

            if (original is Player)
            {
                info.Flags = DeathFlags.Player;
                info.KillerName = zdo.GetString(ZDOVars.s_playerName, "");
                return info;
            }

            info.Attacker = original.m_name ?? string.Empty;
            info.Level = zdo.GetInt(ZDOVars.s_level, 1);
            if (original.m_boss) info.Flags |= DeathFlags.Boss;
            if (zdo.GetBool(ZDOVars.s_tamed, false))
            {
                info.Flags |= DeathFlags.Tamed;
                info.KillerName = zdo.GetString(ZDOVars.s_tamedName, "");
            }

            return info;
        }
    }
}

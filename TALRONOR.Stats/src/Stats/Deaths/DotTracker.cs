namespace TALRONOR.Stats.Deaths
{
    using UnityEngine;

    /// <summary>
    /// Quién le está causando ardor o veneno al jugador local. El daño por
    /// estado no trae atacante, así que se anota quién aplicó el efecto al
    /// recibir el golpe y se recuerda el último golpe directo reciente.
    /// </summary>
    internal static class DotTracker
    {
        static AttackerInfo s_burn;
        static AttackerInfo s_poison;
        static AttackerInfo s_direct;

        public static void Prefix(Character victim, HitData hit, out Pending state)
        {
            state = null;

            Player player = Player.m_localPlayer;
            // Only hits on the local player are tracked.
            if (hit == null || player == null || victim != player) return;

            AttackerInfo who = null;
            if (hit.HaveAttacker())
            {
                who = AttackerInfo.From(hit.GetAttacker(), player);
                // The hit names an attacker that can no longer be resolved, so the whole hit is
                // skipped and no slot changes.
                if (who == null) return; // el atacante ya no existe
            }
            else if (hit.m_damage.m_fire <= 0f && hit.m_damage.m_poison <= 0f && hit.m_damage.m_spirit <= 0f)
            {
                return; // ni culpable ni daño de estado
            }

            SEMan man = victim.GetSEMan();

            // Snapshot taken before the hit is applied, so Postfix can tell what the hit changed.
            state = new Pending
            {
                Who = who,
                Fire = hit.m_damage.m_fire,
                Poison = hit.m_damage.m_poison,
                Spirit = hit.m_damage.m_spirit,
                Health = victim.GetHealth(),
                HadBurn = man != null && man.HaveStatusEffect(SEMan.s_statusEffectBurning),
                HadSpirit = man != null && man.HaveStatusEffect(SEMan.s_statusEffectSpirit),
                HadPoison = man != null && man.HaveStatusEffect(SEMan.s_statusEffectPoison)
            };
        }

        public static void Postfix(Character victim, HitData hit, Pending state)
        {
            if (state == null || hit == null || victim == null) return;

            SEMan man = victim.GetSEMan();

            if (state.Who != null) state.Who.Time = Time.time;

            if (man != null)
            {
                // A status is counted when the hit carried that damage before, carries none after,
                // and the effect is now active.
                bool burn = state.Fire > 0f && hit.m_damage.m_fire <= 0f && man.HaveStatusEffect(SEMan.s_statusEffectBurning);
                bool spirit = state.Spirit > 0f && hit.m_damage.m_spirit <= 0f && man.HaveStatusEffect(SEMan.s_statusEffectSpirit);
                bool poison = state.Poison > 0f && hit.m_damage.m_poison <= 0f && man.HaveStatusEffect(SEMan.s_statusEffectPoison);

                if (state.Who != null)
                {
                    // Spirit shares the burn slot, so RecentBurn also covers spirit deaths.
                    if (burn || spirit) s_burn = state.Who;
                    if (poison) s_poison = state.Who;
                }
                else
                {
                    // Un efecto nuevo sin atacante: el causante anterior ya
                    // no es quien lo mantiene.
                    if (burn && !state.HadBurn || (spirit && !state.HadSpirit)) s_burn = null;
                    if (poison && !state.HadPoison) s_poison = null;
                }
            }

            // Only hits that lowered health by more than 0.01 count as direct, so hits that do no
            // damage never become the recent culprit.
            if (state.Who != null && victim.GetHealth() < state.Health - 0.01f)
            {
                s_direct = state.Who;
            }
        }

        /// <summary>
        /// Olvida al causante de un efecto que ya no está activo.
        /// </summary>
        public static void PruneExpired(Character local)
        {
            if (local == null || (s_burn == null && s_poison == null)) return;

            SEMan man = local.GetSEMan();
            if (man == null) return;

            // The burn slot is kept while either burning or spirit is active.
            if (s_burn != null && !man.HaveStatusEffect(SEMan.s_statusEffectBurning) && !man.HaveStatusEffect(SEMan.s_statusEffectSpirit))
            {
                s_burn = null;
            }
            if (s_poison != null && !man.HaveStatusEffect(SEMan.s_statusEffectPoison)) s_poison = null;
        }

        /// <summary>Quien dejó el ardor, si dentro de la ventana; si no, null.</summary>
        public static AttackerInfo RecentBurn(float window)
        {
            return Recent(s_burn, window);
        }

        public static AttackerInfo RecentPoison(float window)
        {
            return Recent(s_poison, window);
        }

        /// <summary>El último atacante que ha quitado vida dentro de la ventana.</summary>
        public static AttackerInfo RecentDirect(float window)
        {
            return Recent(s_direct, window);
        }

        public static void Clear()
        {
            s_burn = null;
            s_poison = null;
            s_direct = null;
        }

        static AttackerInfo Recent(AttackerInfo info, float window)
        {
            // The window is inclusive. An entry exactly window seconds old still counts.
            return info != null && Time.time - info.Time <= window ? info : null;
        }

        internal sealed class Pending
        {
            public AttackerInfo Who;
            public float Fire;
            public float Poison;
            public float Spirit;
            public float Health;
            public bool HadBurn;
            public bool HadSpirit;
            public bool HadPoison;
        }
    }
}

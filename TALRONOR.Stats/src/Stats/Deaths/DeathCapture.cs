/*
 * Decides, on the dying client, what killed the local player and turns it into a DeathReport.
 * OnDeathPrefix lets through only the owning local player, once per life, then runs Capture.
 * Capture starts from the last hit's attacker and, depending on hit type, falls back to
 * DotTracker's remembered direct, burn or poison culprit, marking Dot, Pushed or Environment. The
 * report then bumps two counters stored in the player's custom data and is sent to the server.
 * Each stage has its own try, so one failing does not stop the next. OnSpawned or Reset must clear
 * the latch and the tracker before another death can report.
 */
namespace TALRONOR.Stats.Deaths
{
    using System;

    /// <summary>
    /// Qué mató al jugador, tal como lo lee el cliente que muere: captura la
    /// causa, guarda la némesis y la reclasificación y avisa al servidor.
    ///
    /// Se captura en el <b>prefijo</b> de <c>OnDeath</c>, con el jugador aún
    /// vivo. Sólo informa el cliente que pasa el chequeo <c>IsOwner</c>.
    /// </summary>
    internal static class DeathCapture
    {
        /// <summary>Ventana en la que un golpe directo reciente cuenta como causa de muerte.</summary>
        public const float PushWindowSeconds = 5f;

        /// <summary>
        /// Inclusive bounds of tree hit variants that Capture converts to a PlayerStatType name;
        /// any variant outside them leaves TreeVariant empty.
        /// </summary>
        const int FirstTreeStat = 193;
        const int LastTreeStat = 202;

        /// <summary>
        /// Set by the first report of a life and cleared only by OnSpawned or Reset, so repeated
        /// OnDeath calls in one life send nothing more.
        /// </summary>
        static bool s_reportedThisLife;

        public static void OnSpawned()
        {
            // Una vida, un reporte.
            s_reportedThisLife = false;
            DotTracker.Clear();
        }

        public static void Reset()
        {
            s_reportedThisLife = false;
            DotTracker.Clear();
        }

        public static void OnDeathPrefix(Player player)
        {
            // Deaths of other characters seen on this client are ignored; only the local player's
            // own death is captured.
            if (player == null || player != Player.m_localPlayer) return;

            ZNetView nview = player.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            if (s_reportedThisLife) return;
            // The latch is set before capturing, so even a capture that throws is not retried
            // within the same life.
            s_reportedThisLife = true;

            DeathReport report;
            try
            {
                report = Capture(player);
            }
            catch (Exception e)
            {
                StatsPlugin.Log.LogWarning("talronor.stats: no se pudo leer la causa de la muerte: " + e.Message);
                // The fallback report still carries HitType "Undefined", so the death is recorded
                // and sent even when its cause could not be read.
                report = new DeathReport();
            }

            try
            {
                RecordNemesis(player, report);
            }
            catch (Exception e)
            {
                StatsPlugin.Log.LogWarning("talronor.stats: no se pudo guardar la némesis: " + e.Message);
            }

            try
            {
                RecordMove(player, report);
            }
            catch (Exception e)
            {
                StatsPlugin.Log.LogWarning("talronor.stats: no se pudo reclasificar la muerte: " + e.Message);
            }

            try
            {
                StatsNet.SendDeath(report);
            }
            catch (Exception e)
            {
                // Avisarle al servidor no puede tumbar la muerte.
                StatsPlugin.Log.LogWarning("talronor.stats: no se pudo avisar al servidor de la muerte: " + e.Message);
            }
        }

        internal static DeathReport Capture(Player player)
        {
            DeathReport report = new DeathReport();

            HitData last = player.m_lastHit;
            // With no last hit, the report stays at its defaults with no culprit and no marks.
            if (last == null) return report;

            report.HitType = last.m_hitType.ToString();

            // Window for burn and poison attribution; 30 seconds when the config entry is not set.
            float window = StatsPlugin.DotWindowSeconds != null ? StatsPlugin.DotWindowSeconds.Value : 30f;

            AttackerInfo direct = AttackerInfo.From(last.GetAttacker(), player);
            // The live attacker may already be gone at death; if the hit still names one, it is
            // resolved through its network id.
            if (direct == null && last.HaveAttacker())
            {
                direct = AttackerInfo.FromZdo(last.m_attacker, player);
            }
            if (direct != null) direct.CopyTo(report);

            switch (last.m_hitType)
            {
                case HitData.HitType.EnemyHit:
                case HitData.HitType.PlayerHit:
                    // El culpable no quedó registrado pero sí hubo un golpe
                    // directo hace nada: se usa ése.
                    if (!HasCulprit(report))
                    {
                        // Example: a hit that lowered health at t=100 with death at t=104 is
                        // inside the 5-second window and is used; at t=106 it is too old and the
                        // report stays without a culprit.
                        AttackerInfo recent = DotTracker.RecentDirect(PushWindowSeconds);
                        if (recent != null && (recent.Flags & DeathFlags.Self) == 0) recent.CopyTo(report);
                    }
                    break;

                case HitData.HitType.Burning:
                    Attribute(report, DotTracker.RecentBurn(window));
                    break;

                case HitData.HitType.Poisoned:
                    Attribute(report, DotTracker.RecentPoison(window));
                    break;

                case HitData.HitType.Fall:
                    // A fall within 5 seconds of damage from someone other than the victim credits
                    // that attacker and adds Pushed; otherwise the fall counts as environment.
                    AttackerInfo push = DotTracker.RecentDirect(PushWindowSeconds);
                    if (push != null && (push.Flags & DeathFlags.Self) == 0)
                    {
                        push.CopyTo(report);
                        report.Flags |= DeathFlags.Pushed;
                    }
                    else
                    {
                        report.Flags |= DeathFlags.Environment;
                    }
                    break;

                case HitData.HitType.Tree:
                    int variant = last.m_variant;
                    if (variant >= FirstTreeStat && variant <= LastTreeStat)
                    {
                        report.TreeVariant = ((PlayerStatType)variant).ToString();
                    }
                    // Tree deaths are always marked Environment, whatever the variant.
                    report.Flags |= DeathFlags.Environment;
                    break;

                case HitData.HitType.Undefined:
                // Undefined and Self hits add no marks; any Self flag comes only from the attacker
                // lookup.
                case HitData.HitType.Self:
                    break;

                default:
                    // Trampas, pinchos y compañía: sin culpable, es el entorno.
                    if (!HasCulprit(report)) report.Flags |= DeathFlags.Environment;
                    break;
            }

            return report;
        }

        /// <summary>
        /// Keeps an existing culprit untouched; otherwise a non-self source inside the window
        /// becomes the culprit with Dot, and anything else falls back to Environment.
        /// </summary>
        static void Attribute(DeathReport report, AttackerInfo source)
        {
            if (HasCulprit(report)) return;

            if (source != null && (source.Flags & DeathFlags.Self) == 0)
            {
                source.CopyTo(report);
                report.Flags |= DeathFlags.Dot;
            }
            else
            {
                // Sin causante ajeno conocido: el daño cuenta como del entorno.
                report.Flags |= DeathFlags.Environment;
            }
        }

        static bool HasCulprit(DeathReport report)
        {
            // A culprit is a named creature, a player killer, or the victim themself.
            return !string.IsNullOrEmpty(report.Attacker) || report.Has(DeathFlags.Player) || report.Has(DeathFlags.Self);
        }

        static void RecordNemesis(Player player, DeathReport report)
        {
            bool pvp;
            // A null key means this death adds nothing to any board; pvp picks the players board
            // over the mobs board.
            string key = NemesisBook.KeyFor(report, out pvp);
            if (key == null) return;

            string dataKey = pvp ? NemesisBook.PlayersKey : NemesisBook.MobsKey;
            // Read-modify-write of the stored text: parse it, add one to the key with the board
            // capped at MaxEntries, then serialize it back into the player's custom data.
            string data = player.m_customData.TryGetValue(dataKey, out string text) ? text : null;
            var board = NemesisBook.Parse(data);
            NemesisBook.Increment(board, key, NemesisBook.MaxEntries);
            player.m_customData[dataKey] = NemesisBook.Serialize(board);
        }

        static void RecordMove(Player player, DeathReport report)
        {
            // Only deaths that MoveFor classifies get recorded, as one more count on the "from>to"
            // pair.
            if (!DeathReclass.MoveFor(report, out string from, out string to)) return;

            string data = player.m_customData.TryGetValue(DeathReclass.Key, out string text) ? text : null;
            var moves = DeathReclass.Parse(data);
            DeathReclass.Increment(moves, from, to);
            player.m_customData[DeathReclass.Key] = DeathReclass.Serialize(moves);
        }

        /// <summary>Las reclasificaciones que el jugador ya ha hecho.</summary>
        public static System.Collections.Generic.Dictionary<string, int> ReadMoves(Player player)
        {
            string data = null;
            // A null player parses null, which DeathReclass.Parse turns into an empty dictionary.
            if (player != null) player.m_customData.TryGetValue(DeathReclass.Key, out data);
            return DeathReclass.Parse(data);
        }

        /// <summary>Los tablones de muertes de un jugador, ya analizados.</summary>
        public static System.Collections.Generic.Dictionary<string, int> Read(Player player, bool players)
        {
            string data = null;
            // The players flag chooses between the player-kill board and the mob board.
            if (player != null) player.m_customData.TryGetValue(players ? NemesisBook.PlayersKey : NemesisBook.MobsKey, out data);
            return NemesisBook.Parse(data);
        }
    }
}

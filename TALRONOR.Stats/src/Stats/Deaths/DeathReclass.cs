namespace TALRONOR.Stats.Deaths
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Reclasificación de muertes: resta una muerte de una estadística de
    /// origen y se la suma a otra; el total queda intacto.
    ///
    /// Cliente y servidor comparten este trozo. Es texto puro, sin Unity, así
    /// que se prueba directamente.
    ///
    /// Sólo se reclasifican EnemyHit y PlayerHit propios, y Burning y Poisoned
    /// con causante conocido.
    /// </summary>
    public static class DeathReclass
    {
        public const string Key = "talronor.stats.deathmoves";

        public const int MaxEntries = 32;
        /// <summary>
        /// Every stored count is clamped to this value.
        /// </summary>
        public const int MaxCount = 1000000000;

        const string StatPrefix = "DeathBy";

        /// <summary>
        /// La reclasificación que este golpe letal pide; false si lo que ha
        /// matado no se reclasifica.
        /// </summary>
        public static bool MoveFor(DeathReport report, out string from, out string to)
        {
            from = null;
            to = null;
            if (report == null) return false;

            switch (report.HitType)
            {
                case "EnemyHit":
                case "PlayerHit":
                    if (report.Has(DeathFlags.Self))
                    {
                        // For example "DeathByEnemyHit" becomes "DeathBySelf".
                        from = StatPrefix + report.HitType;
                        to = "DeathBySelf";
                    }
                    break;

                case "Burning":
                case "Poisoned":
                    if (report.Has(DeathFlags.Dot) && !report.Has(DeathFlags.Self))
                    {
                        // The Player flag wins over an attacker name. With neither, to stays null
                        // and no move is made.
                        if (report.Has(DeathFlags.Player)) to = "DeathByPlayerHit";
                        else if (!string.IsNullOrEmpty(report.Attacker)) to = "DeathByEnemyHit";
                        if (to != null) from = StatPrefix + report.HitType;
                    }
                    break;
            }

            return from != null && to != null;
        }

        /// <summary>Nunca lanza: lo que no se lea, no se aplica.</summary>
        public static Dictionary<string, int> Parse(string text)
        {
            Dictionary<string, int> moves =
                new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return moves;

            string[] pairs = text.Split(';');
            foreach (string pair in pairs)
            {
                // Valid keys hold only letters, digits and '>', so splitting at the last '='
                // rejects any pair with an extra '='.
                int equals = pair.LastIndexOf('=');
                if (equals <= 0) continue;

                string key = pair.Substring(0, equals).Trim();
                string number = pair.Substring(equals + 1).Trim();
                int value;
                // NumberStyles.None rejects signs, decimals and separators, so "-3" or "1,000" is
                // dropped. Zero is dropped as well.
                if (!TrySplit(key, out _, out _)
                    || !int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out value)
                    || value <= 0)
                {
                    continue;
                }

                int current;
                moves.TryGetValue(key, out current);
                // Repeated keys in the text are summed. New keys beyond MaxEntries are ignored, in
                // text order.
                if (current == 0 && moves.Count >= MaxEntries) continue;
                // Adding in long avoids overflow. For example, 999999999 + 5 gives MaxCount,
                // 1000000000.
                moves[key] = (int)Math.Min((long)current + value, MaxCount);
            }
            return moves;
        }

        public static string Serialize(IDictionary<string, int> moves)
        {
            if (moves == null || moves.Count == 0) return string.Empty;

            StringBuilder builder = new StringBuilder();
            // Ordinal order gives stable output. Take runs before the validity check, so skipped
            // entries still use up slots.
            foreach (KeyValuePair<string, int> move in
                moves.OrderBy(k => k.Key, StringComparer.Ordinal).Take(MaxEntries))
            {
                if (move.Value <= 0 || !TrySplit(move.Key, out _, out _)) continue;
                if (builder.Length > 0) builder.Append(';');
                builder.Append(move.Key).Append('=').Append(Math.Min(move.Value, MaxCount).ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>Apunta un movimiento sobre un saldo ya leído (cliente y servidor comparten esta regla).</summary>
        public static void Increment(IDictionary<string, int> moves, string from, string to)
        {
            if (moves == null) return;

            // A move is stored under the key "from>to".
            string key = from + ">" + to;
            if (!TrySplit(key, out _, out _)) return;

            int current;
            if (moves.TryGetValue(key, out current))
            {
                moves[key] = Math.Min(current + 1, MaxCount);
                return;
            }

            // El tope existe para no crecer sin medida; las que ya están se
            // siguen contando, las nuevas que no quepan se quedan fuera.
            if (moves.Count < MaxEntries) moves[key] = 1;
        }

        /// <summary>
        /// Una estadística después de repartir sus muertes: las reclasificadas
        /// le restan a la suya y se suman a la de destino. La de origen nunca
        /// baja de cero; si ya no le quedaban muertes, esa reclasificación se
        /// queda en nada y no le resta a otra.
        ///
        /// Lo que cada origen puede pagar se mide sobre su valor original, sin
        /// contar lo que recibe de otros traslados.
        /// </summary>
        public static Func<string, float> Apply(Func<string, float> stat, IDictionary<string, int> moves)
        {
            Func<string, float> raw = stat ?? (_ => 0f);
            if (moves == null || moves.Count == 0) return raw;

            Dictionary<string, float> delta = new Dictionary<string, float>(StringComparer.Ordinal);

            // quedan[X]: lo que le queda a X después de pagar sus traslados,
            // sin haber recibido los de nadie.
            Dictionary<string, float> quedan = new Dictionary<string, float>(StringComparer.Ordinal);
            // Sorted so that when one source pays several moves, the result does not depend on
            // dictionary order.
            foreach (KeyValuePair<string, int> move in moves.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                string from, to;
                if (move.Value <= 0 || !TrySplit(move.Key, out from, out to)) continue;

                float left;
                if (!quedan.TryGetValue(from, out left))
                {
                    // The source value is rounded and floored at 0. For example, with raw 3 and
                    // moves A>B=2, A>C=5, B gains 2, C gains 1 and A ends at 0.
                    left = (float)Math.Max(0.0, Math.Round(raw(from)));
                }
                float paid = (float)Math.Min(left, move.Value);
                // Zero payment also covers a source that is already negative or zero.
                if (paid <= 0) continue; // la estadística de origen ya llegó a cero

                quedan[from] = left - paid;
                AddTo(delta, from, -paid);
                AddTo(delta, to, paid);
            }

            if (delta.Count == 0) return raw;

            // Names with no delta, including null, return the raw value unchanged.
            return name =>
            {
                float value = raw(name);
                float change;
                return name != null && delta.TryGetValue(name, out change) ? value + change : value;
            };
        }

        static void AddTo(Dictionary<string, float> delta, string key, float value)
        {
            float current;
            delta.TryGetValue(key, out current);
            delta[key] = current + value;
        }

        static bool TrySplit(string key, out string from, out string to)
        {
            from = null;
            to = null;
            if (string.IsNullOrEmpty(key)) return false;

            int arrow = key.IndexOf('>');
            // Needs exactly one '>' and not in first position. The empty-target case is left to
            // IsStatName.
            if (arrow <= 0 || arrow != key.LastIndexOf('>')) return false;

            string f = key.Substring(0, arrow);
            string t = key.Substring(arrow + 1);
            // A move from a stat to itself is rejected.
            if (!IsStatName(f) || !IsStatName(t) || string.Equals(f, t, StringComparison.Ordinal)) return false;

            from = f;
            to = t;
            return true;
        }

        static bool IsStatName(string s)
        {
            // Must be "DeathBy" plus at least one more character, at most 40 in total, all ASCII
            // letters or digits.
            if (s == null || s.Length <= StatPrefix.Length || s.Length > 40 || !s.StartsWith(StatPrefix, StringComparison.Ordinal)) return false;
            foreach (char c in s)
            {
                if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9')) return false;
            }
            return true;
        }
    }
}

/*
 * Turns a player statistics snapshot into titled sections of label/value text rows, each tagged
 * with a display column, using Spanish labels and es-ES number formatting. Build makes the
 * general, travel, combat, most-killed, death-cause, resource and crafting sections, and
 * BuildDeaths makes the death-focused set. Both read counters by string key through the snapshot's
 * Stat function. They share DeathsByCause, the ranking helpers and the Duration, Km and Count
 * formatters, which turn raw floats and seconds into display text. Nothing is cached, so each call
 * rebuilds every section from the snapshot it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TALRONOR.Stats
{
    public static class StatsReport
    {
        /// <summary>
        /// Shared by Km and Count so that group separators and decimal marks follow Spanish
        /// conventions, for example 12345 kills print as "12.345" and 2340 m as "2,3 km".
        /// </summary>
        private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

        private static KeyValuePair<string, string> Pair(string a, string b) { return new KeyValuePair<string, string>(a, b); }

        /// <summary>
        /// Maps each death stat key to its label. DeathsByCause sorts with a stable descending
        /// order, so causes with equal counts keep this array's order. A cause missing here is
        /// neither listed nor counted in BuildDeaths' environment total.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] DeathCauses = {
            Pair("DeathByEnemyHit", "Enemigos"),     Pair("DeathByPlayerHit", "Otros jugadores"),
            Pair("DeathByFall", "Caídas"),           Pair("DeathByDrowning", "Ahogado"),
            Pair("DeathByBurning", "Quemado"),       Pair("DeathByFreezing", "Congelado"),
            Pair("DeathByPoisoned", "Envenenado"),   Pair("DeathBySmoke", "Humo"),
            Pair("DeathByWater", "Agua"),            Pair("DeathByEdgeOfWorld", "Fin del mundo"),
            Pair("DeathByImpact", "Impacto"),        Pair("DeathByCart", "Carro"),
            Pair("DeathByTree", "Árbol"),            Pair("DeathBySelf", "Uno mismo"),
            Pair("DeathByStructural", "Estructuras"),Pair("DeathByTurret", "Torreta"),
            Pair("DeathByBoat", "Barco"),            Pair("DeathByStalagtite", "Estalactita"),
            Pair("DeathByCatapult", "Catapulta"),    Pair("DeathByCinderFire", "Fuego de brasas"),
            Pair("DeathByAshlandsOcean", "Mar de las Cenizas"), Pair("DeathByAshlandsLava", "Lava"),
            Pair("DeathByIncinerator", "Incinerador"),Pair("DeathByDrawBridge", "Puente levadizo"),
            Pair("DeathByUndefined", "Otras causas")
        };

        /// <summary>
        /// Causes kept out of the "Por el entorno" total in BuildDeaths; every other DeathCauses
        /// key counts as environmental.
        /// </summary>
        private static readonly HashSet<string> s_notEnvironment = new HashSet<string>(StringComparer.Ordinal)
        {
            "DeathByEnemyHit", "DeathByPlayerHit", "DeathBySelf", "DeathByUndefined"
        };

        /// <summary>
        /// Row limit for the death-cause section in Build's third column; causes beyond it fold
        /// into one "Resto" row.
        /// </summary>
        public const int MaxDeathCauses = 6;
        /// <summary>
        /// Larger limit used when the death-cause section fills BuildDeaths' first column.
        /// </summary>
        public const int MaxDeathCausesTab = 18;

        public const string KillsLabel = "Matados (participaste)";

        public const int TopNemesis = 10;
        public const int TopPvp = 6;

        /// <summary>
        /// topMobs caps the most-killed list; zero or a negative value leaves only the placeholder
        /// row.
        /// </summary>
        public static List<Section> Build(StatsSnapshot s, int topMobs)
        {
            var tabs = new List<Section>();
            Func<string, float> st = s.Stat;

            var general = new Section { Title = "General", Column = 0 };
            general.Add("Tiempo jugado en este mundo", Duration(s.SecondsWorld));
            general.Add("Tiempo jugado en total", Duration(s.SecondsTotal));
            general.Add("Tiempo vivo ahora", Duration(s.AliveSeconds));
            // Taking the larger of the stored best and the current life shows a streak that is
            // still running before the best value catches up. For example, best 3600 and alive
            // 5000 give "1 h 23 min".
            general.Add("Racha más larga con vida", Duration(Math.Max(s.BestAliveSeconds, s.AliveSeconds)));
            AddDaysSurvived(general, st);
            general.Add("Muertes", Count(st("Deaths")));
            general.Add("Jefes derrotados", Count(st("BossKills")));
            general.Add("Veces que dormiste", Count(st("Sleep")));
            tabs.Add(general);

            var travel = new Section { Title = "Viajes", Column = 0 };
            travel.Add("Distancia total", Km(st("DistanceTraveled")));
            travel.Add("Caminando", Km(st("DistanceWalk")));
            travel.Add("Corriendo", Km(st("DistanceRun")));
            travel.Add("Navegando", Km(st("DistanceSail")));
            travel.Add("En el aire", Km(st("DistanceAir")));
            travel.Add("Portales usados", Count(st("PortalsUsed")));
            travel.Add("Saltos", Count(st("Jumps")));
            tabs.Add(travel);

            var combat = new Section { Title = "Combate", Column = 1 };
            // Sums per-creature kill counts and shows whichever is larger, this sum or the stored
            // EnemyKills counter, so the two sources never make the row go backwards.
            float kt = s.EnemyKills.Values.Sum();
            combat.Add(KillsLabel, Count(Math.Max(kt, st("EnemyKills"))));
            combat.Add("Golpe final", Count(st("EnemyKillsLastHits")));
            combat.Add("Cuerpo a cuerpo / distancia", Count(s.KillsMelee) + " / " + Count(s.KillsRanged));
            combat.Add("Magia / sin armas", Count(s.KillsMagic) + " / " + Count(s.KillsUnarmed));
            combat.Add("Golpes dados", Count(st("EnemyHits")));
            combat.Add("Golpes recibidos", Count(st("HitsTakenEnemies")));
            combat.Add("Flechas disparadas", Count(st("ArrowsShot")));
            combat.Add("Criaturas domadas", Count(st("CreatureTamed")));
            tabs.Add(combat);

            var whoHunted = new Section { Title = "Más matados", Column = 1 };
            foreach (var kv in TopMobs(s.EnemyKills, topMobs))
            {
                whoHunted.Add(MobName(kv.Key, s.Localize), Count(kv.Value));
            }
            // A row is always added so the section never renders empty.
            if (whoHunted.Rows.Count == 0) { whoHunted.Add("Aún ninguno", "-"); }
            tabs.Add(whoHunted);

            // Death causes occupy the third column here (index 2), limited to MaxDeathCauses rows.
            tabs.Add(DeathsByCause(s, 2, MaxDeathCauses));

            var resource = new Section { Title = "Recursos", Column = 2 };
            resource.Add("Árboles talados", Count(st("Tree")));
            resource.Add("Troncos cortados", Count(st("Logs")));
            resource.Add("Vetas agotadas", Count(st("Mines")));
            resource.Add("Objetos recogidos", Count(st("ItemsPickedUp")));
            // Four separate harvest counters are merged into one row.
            resource.Add("Cosechas", Count(st("HarvestCrop") + st("HarvestBerry") + st("HarvestMushroom") + st("HarvestVine")));
            resource.Add("Miel y savia", Count(st("BeesHarvested") + st("SapHarvested")));
            tabs.Add(resource);

            var craft = new Section { Title = "Construcción y crafteo", Column = 2 };
            craft.Add("Piezas construidas", Count(st("Builds")));
            craft.Add("Objetos crafteados", Count(st("Crafts")));
            craft.Add("Mejoras", Count(st("Upgrades")));
            craft.Add("Comidas consumidas", Count(st("FoodEaten")));
            tabs.Add(craft);

            return tabs;
        }

        public static List<Section> BuildDeaths(StatsSnapshot s)
        {
            var tabs = new List<Section>();
            Func<string, float> st = s.Stat;

            tabs.Add(DeathsByCause(s, 0, MaxDeathCausesTab));

            var nem = new Section { Title = "Némesis (te mataron)", Column = 1 };
            foreach (var kv in Top(s.Nemesis, TopNemesis))
            {
                nem.Add(MobName(kv.Key, s.Localize), Count(kv.Value));
            }
            if (nem.Rows.Count == 0) { nem.Add("Ninguna criatura todavía", "-"); }
            tabs.Add(nem);

            var pvp = new Section { Title = "Otros jugadores", Column = 1 };
            foreach (var kv in Top(s.PvpNemesis, TopPvp))
            {
                pvp.Add(kv.Key, Count(kv.Value));
            }
            if (pvp.Rows.Count == 0) { pvp.Add("Nadie (por ahora)", "-"); }
            tabs.Add(pvp);

            // Adds up every listed cause not in s_notEnvironment, so a new key added to
            // DeathCauses joins this total automatically.
            float environment = DeathCauses.Where(c => !s_notEnvironment.Contains(c.Key)).Sum(c => st(c.Key));

            var resumen = new Section { Title = "Resumen", Column = 2 };
            resumen.Add("Muertes", Count(st("Deaths")));
            resumen.Add("Por criaturas", Count(st("DeathByEnemyHit")));
            resumen.Add("Por otros jugadores", Count(st("DeathByPlayerHit")));
            resumen.Add("Por el entorno", Count(environment));
            resumen.Add("Por uno mismo", Count(st("DeathBySelf")));
            tabs.Add(resumen);

            // When no nemesis has a positive count, FirstOrDefault returns the default pair whose
            // Key is null, which the check below turns into the placeholder row.
            var worst = Top(s.Nemesis, 1).FirstOrDefault();
            var peor = new Section { Title = "Peor némesis", Column = 2 };
            if (worst.Key == null) { peor.Add("Ninguna criatura todavía", "-"); }
            else { peor.Add(MobName(worst.Key, s.Localize), Count(worst.Value)); }
            tabs.Add(peor);

            var vida = new Section { Title = "Vida", Column = 2 };
            vida.Add("Vida más larga", Duration(Math.Max(s.BestAliveSeconds, s.AliveSeconds)));
            vida.Add("Vida actual", Duration(s.AliveSeconds));
            AddDaysSurvived(vida, st);
            tabs.Add(vida);

            return tabs;
        }

        private static void AddDaysSurvived(Section section, Func<string, float> st)
        {
            section.Add("Días seguidos sobrevividos", Count(st("ConsecutiveDaysSurvived")));
            section.Add("Récord de días seguidos", Count(st("ConsecutiveDaysSurvivedMax")));
        }

        /// <summary>
        /// column places the section; max caps the visible causes.
        /// </summary>
        public static Section DeathsByCause(StatsSnapshot s, int column, int max)
        {
            Func<string, float> st = s.Stat;
            var section = new Section { Title = "Muertes por causa", Column = column };

            // Counts under 0.5 are dropped so that causes that would round to nothing are not
            // listed. The remaining causes are sorted by count, highest first.
            var rows = DeathCauses.Select(c => new KeyValuePair<string, float>(c.Value, st(c.Key)))
                .Where(kv => kv.Value >= 0.5f).OrderByDescending(kv => kv.Value).ToList();

            foreach (var kv in rows.Take(max))
            {
                section.Add(kv.Key, Count(kv.Value));
            }
            // With 20 nonzero causes and max 18, the section shows 18 rows plus "Resto (2 causas)"
            // carrying the sum of the last two.
            if (rows.Count > max)
            {
                section.Add("Resto (" + (rows.Count - max) + " causas)", Count(rows.Skip(max).Sum(kv => kv.Value)));
            }

            // Covers the case where every cause is below 0.5.
            if (section.Rows.Count == 0) { section.Add("Ninguna", "-"); }
            return section;
        }

        /// <summary>
        /// Skips null input and n of zero or less, as well as entries with empty names or
        /// non-positive counts. Ties are ordered by ordinal name so the list is deterministic. The
        /// query is lazy and reads the dictionary only when it is enumerated.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, float>> TopMobs(IDictionary<string, float> kills, int n)
        {
            if (kills == null || n <= 0) { return Enumerable.Empty<KeyValuePair<string, float>>(); }
            return kills.Where(kv => kv.Value > 0f && !string.IsNullOrEmpty(kv.Key))
                        .OrderByDescending(kv => kv.Value)
                        .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                        .Take(n);
        }

        /// <summary>
        /// Integer twin of TopMobs, used for the nemesis and player tables.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, int>> Top(IDictionary<string, int> book, int n)
        {
            if (book == null || n <= 0) { return Enumerable.Empty<KeyValuePair<string, int>>(); }
            return book.Where(kv => kv.Value > 0 && !string.IsNullOrEmpty(kv.Key))
                       .OrderByDescending(kv => kv.Value)
                       .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                       .Take(n);
        }

        /// <summary>
        /// Only keys starting with '$' go through localize. A result that is empty or starts with
        /// '[' is treated as unresolved, and the key without its '$' is shown instead, so "$abc"
        /// becomes "abc". A null localize shows the raw key.
        /// </summary>
        public static string MobName(string key, Func<string, string> localize)
        {
            if (string.IsNullOrEmpty(key)) { return "?"; }
            if (key[0] != '$' || localize == null) { return key; }

            string resolved = localize(key);
            return (!string.IsNullOrEmpty(resolved) && resolved[0] != '[')
                ? resolved.Trim()
                : key.TrimStart('$');
        }

        /// <summary>
        /// NaN and negative inputs clamp to zero, fractions are floored, and only the two largest
        /// units are shown. For example, 90061 s gives "1 d 1 h", 3725 s gives "1 h 02 min" and 65
        /// s gives "1 min 05 s".
        /// </summary>
        public static string Duration(double seconds)
        {
            if (double.IsNaN(seconds) || seconds < 0d) { seconds = 0d; }
            long total = (long)Math.Floor(seconds);
            long days = total / 86400;
            long hours = (total % 86400) / 3600;
            long minutes = (total % 3600) / 60;
            long secs = total % 60;
            if (days > 0) { return days + " d " + hours + " h"; }
            if (hours > 0) { return hours + " h " + minutes.ToString("00") + " min"; }
            if (minutes > 0) { return minutes + " min " + secs.ToString("00") + " s"; }
            return secs + " s";
        }

        public static string Km(float meters)
        {
            // Values under 1000, including negative ones, print as whole metres. Larger values
            // print as kilometres with one decimal, so 2340 becomes "2,3 km".
            if (meters < 1000f) { return Math.Round(meters).ToString("0", Es) + " m"; }
            return (meters / 1000f).ToString("0.0", Es) + " km";
        }

        public static string Count(float value)
        {
            // Rounds to a whole number and adds Spanish digit grouping; every count cell in the
            // report passes through here.
            return Math.Round(value).ToString("#,0", Es);
        }
    }
}

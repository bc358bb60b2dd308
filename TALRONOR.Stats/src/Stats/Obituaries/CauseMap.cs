using System.Collections.Generic;
using System.Linq;
using TALRONOR.Stats.Deaths;

namespace TALRONOR.Stats.Obituaries
{
    /// <summary>
    /// Resuelve el <b>"chain"</b> de causas de una esquela: la cadena de secciones
    /// del fichero de plantillas que más se concreta, terminada siempre en
    /// <c>desconocido</c> (que nunca está vacía). Ej.: un trol le mata a un jugador
    /// → <c>["enemigo","desconocido"]</c>; un árbol, una caída, el agua, un
    /// jefe, una mascota…
    ///
    /// Pura y sin dependencias de Valheim.
    /// </summary>
    public static class CauseMap
    {
        /// <summary>Causa que siempre cierra la cadena (el fichero la trae de serie).</summary>
        public const string Unknown = "desconocido";

        /// <summary>
        /// <c>HitType</c> que este mapa sabe convertir en causas propias.
        /// </summary>
        public static bool HandlesHitType(string hitType)
        {
            // A null or empty HitType never reaches the dictionary lookup, so it answers false
            // instead of throwing.
            return !string.IsNullOrEmpty(hitType) && (s_simple.ContainsKey(hitType) || s_special.Contains(hitType));
        }

        /// <summary>
        /// Causas conocidas, en orden y sin duplicados.
        /// </summary>
        public static readonly string[] KnownCauses =
        {
            // Bichos y allegados
            "enemigo", "estrellas", "jefe", "mascota", "misterio",
            // Gente
            "jugador", "uno_mismo",
            // Caídas y agua
            "caida", "caida_empujado", "ahogado",
            // Fuego y calor
            "quemado", "quemado_por", "lava", "brasas",
            // Frío, veneno y otros gases
            "congelado", "veneno", "veneno_por", "humo",
            // Otros elementos de Vanilla
            "agua", "fin_del_mundo", "impacto", "carro", "arbol", "estructura", "torreta",
            "barco", "estalactita", "catapulta", "mar_cenizas", "incinerador", "puente_levadizo",
            // Residuo: lo que nada de lo anterior cubre.
            Unknown
        };

        // HitType con causas propias, de más a menos concreta. El chain siempre cierra por
        // "desconocido", así nunca queda sin plantillas.
        private static readonly Dictionary<string, string[]> s_simple =
            new Dictionary<string, string[]>(System.StringComparer.Ordinal)
            {
                { "Undefined",     System.Array.Empty<string>() }, // daño directo, tipo desconocido
                { "Drowning",      new[] { "ahogado" } },
                { "Freezing",      new[] { "congelado" } },
                { "Water",         new[] { "agua" } },
                { "Smoke",         new[] { "humo" } },
                { "EdgeOfWorld",   new[] { "fin_del_mundo" } },
                { "Impact",        new[] { "impacto" } },
                { "Cart",          new[] { "carro", "impacto" } },
                { "Tree",          new[] { "arbol", "impacto" } },
                { "Self",          new[] { "uno_mismo" } },
                { "Structural",    new[] { "estructura", "impacto" } },
                { "Turret",        new[] { "torreta" } },
                { "Boat",          new[] { "barco", "impacto" } },
                { "Stalagtite",    new[] { "estalactita", "impacto" } },
                { "Catapult",      new[] { "catapulta", "impacto" } },

                // Orígenes ambientales de Cenizas.
                { "CinderFire",    new[] { "brasas", "quemado" } },
                { "AshlandsOcean", new[] { "mar_cenizas", "quemado" } },
                { "AshlandsLava",  new[] { "lava", "quemado" } },
                { "Incinerator",   new[] { "incinerador", "quemado" } },
                { "DrawBridge",    new[] { "puente_levadizo", "impacto" } }
            };

        // HitType cuya causa sale de los demás campos del informe (atacante, asesino, marcas).
        private static readonly string[] s_special =
        {
            "EnemyHit", "PlayerHit", "Fall", "Burning", "Poisoned"
        };

        /// <summary>
        /// Built from KnownCauses with ordinal comparison, so cause names from the file must match
        /// case exactly.
        /// </summary>
        private static readonly HashSet<string> s_known =
            new HashSet<string>(KnownCauses, System.StringComparer.Ordinal);

        /// <summary>¿El fichero conoce esa causa? (para avisar en la validación).</summary>
        public static bool IsKnown(string cause)
        {
            // Null or empty answers false before the lookup, which would otherwise throw on null.
            return !string.IsNullOrEmpty(cause) && s_known.Contains(cause);
        }


        /// <param name="report">Informe de la muerte.</param>
        /// <returns>Causas de más a menos concreta, ninguna vacía; siempre acaba en
        /// <see cref="Unknown"/>.</returns>
        public static List<string> Chain(DeathReport report)
        {
            // A fresh list on every call, so callers may change it without touching the shared
            // arrays in s_simple.
            List<string> chain = new List<string>();
            // A null report still gives the one-element chain ["desconocido"], so the template
            // picker always gets a non-empty chain.
            if (report == null)
            {
                chain.Add(Unknown);
                return chain;
            }

            // An attacker or killer only counts with a non-empty name; a present but empty field
            // counts as absent.
            bool hasAttacker = !string.IsNullOrEmpty(report.Attacker);
            // A killer name is ignored unless the Player flag is set, so a name on a pet report
            // does not turn it into "jugador".
            bool hasKiller = report.Has(DeathFlags.Player) && !string.IsNullOrEmpty(report.KillerName);

            switch (report.HitType)
            {
                case "EnemyHit":
                case "PlayerHit":
                    // Self comes first: a self-inflicted hit never falls through to "jugador" even
                    // when a killer name is present.
                    if (report.Has(DeathFlags.Self)) chain.Add("uno_mismo");
                    else if (hasKiller) chain.Add("jugador");
                    else if (hasAttacker) AddMob(report, chain);
                    else chain.Add("misterio");
                    break;

                case "Fall":
                    // "caida_empujado" comes before "caida" so that the more specific section is
                    // tried first; without a named pusher only "caida" is used.
                    if (report.Has(DeathFlags.Pushed) && (hasAttacker || hasKiller)) chain.Add("caida_empujado");
                    chain.Add("caida");
                    break;

                case "Burning":
                    // Damage over time with a known source gets "quemado_por"; plain burning falls
                    // back to "quemado".
                    if (report.Has(DeathFlags.Dot) && (hasAttacker || hasKiller)) chain.Add("quemado_por");
                    chain.Add("quemado");
                    break;

                case "Poisoned":
                    if (report.Has(DeathFlags.Dot) && (hasAttacker || hasKiller)) chain.Add("veneno_por");
                    chain.Add("veneno");
                    break;
                // This list must match the keys of s_simple. A HitType added to the dictionary but
                // not here goes to default and gets only "desconocido".
                case "Undefined":
                case "Drowning":
                case "Freezing":
                case "Water":
                case "Smoke":
                case "EdgeOfWorld":
                case "Impact":
                case "Cart":
                case "Tree":
                case "Self":
                case "Structural":
                case "Turret":
                case "Boat":
                case "Stalagtite":
                case "Catapult":
                case "CinderFire":
                case "AshlandsOcean":
                case "AshlandsLava":
                case "Incinerator":
                case "DrawBridge":
                    string[] simple;
                    // "Undefined" maps to an empty array, so its chain is just ["desconocido"].
                    if (s_simple.TryGetValue(report.HitType, out simple)) chain.AddRange(simple);
                    break;

                default:
                    // Un origen que el mapa no conoce: solo queda "desconocido".
                    break;
            }

            // Added after every branch, so every chain ends in "desconocido". Example: a tree
            // death gives ["arbol","impacto","desconocido"].
            chain.Add(Unknown);
            return chain;
        }

        /// <summary>
        /// Only one qualifier is added: tamed wins over boss, and boss wins over stars. "enemigo"
        /// always follows as the fallback.
        /// </summary>
        private static void AddMob(DeathReport report, List<string> chain)
        {
            // A tamed mob counts as "mascota" even when it is also a boss or has stars.
            if (report.Has(DeathFlags.Tamed)) chain.Add("mascota");
            else if (report.Has(DeathFlags.Boss)) chain.Add("jefe");
            else if (report.Level > 1) chain.Add("estrellas");

            chain.Add("enemigo");
        }
    }
}

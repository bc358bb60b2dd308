namespace TALRONOR.Stats.Deaths
{
    using System;

    /// <summary>
    /// Qué ha matado al jugador, tal como lo lee el cliente que muere. Texto
    /// puro (sin tocar Unity ni el juego) para que lo que el cliente envía y lo
    /// que el servidor lee sean la misma cosa, y se pueda probar a secas.
    /// </summary>
    public sealed class DeathReport
    {
        /// <summary>Cambiar el formato es subir esto.</summary>
        public const int ProtocolVersion = 1;

        /// <summary>Nivel máximo aceptado para el atacante.</summary>
        public const int MaxLevel = 99;

        /// <summary>Todas las marcas conocidas.</summary>
        public const DeathFlags AllFlags =
            DeathFlags.Tamed | DeathFlags.Boss | DeathFlags.Player | DeathFlags.Self |
            DeathFlags.Dot | DeathFlags.Environment | DeathFlags.Pushed;

        /// <summary>
        /// El HitData.HitType del juego como texto saneado.
        /// </summary>
        public string HitType = "Undefined";

        public string Attacker = string.Empty;
        public int Level;
        public DeathFlags Flags;
        public string KillerName = string.Empty;

        /// <summary>PlayerStatType del árbol en los HitType.Tree; vacío en el resto.</summary>
        public string TreeVariant = string.Empty;

        public bool Has(DeathFlags flag)
        {
            // None is always false. A multi-bit flag is true only when every bit is set.
            return flag != DeathFlags.None && (Flags & flag) == flag;
        }

        /// <summary>
        /// Copia dentro de los límites que el lector asume.
        /// </summary>
        public DeathReport Sanitized()
        {
            // An identifier that is empty after sanitizing becomes "Undefined", so MoveFor's
            // switch still sees a plain name.
            string hit = TextSanitizer.Identifier(HitType, 32);
            string variant = TextSanitizer.Identifier(TreeVariant, 40);

            // Level is clamped to 0..MaxLevel and unknown flag bits are masked off. TreeVariant is
            // kept only when it starts with "Tree".
            return new DeathReport
            {
                HitType = hit.Length > 0 ? hit : "Undefined",
                Attacker = TextSanitizer.MobName(Attacker),
                Level = Math.Max(0, Math.Min(MaxLevel, Level)),
                Flags = Flags & AllFlags,
                KillerName = TextSanitizer.FreeText(KillerName, TextSanitizer.MaxNameLength),
                TreeVariant = variant.StartsWith("Tree", StringComparison.Ordinal) ? variant : string.Empty
            };
        }
    }
}

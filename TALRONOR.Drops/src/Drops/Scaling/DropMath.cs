using System;

namespace TALRONOR.Drops.Scaling
{
    /// <summary>
    /// Aritmética de multiplicación de drops:
    /// 1) Si el multiplicador es &gt;= 1: resultado &gt;= original.
    /// 2) Si el multiplicador es &lt; 1: nunca aumenta; 0 es válido.
    /// 3) Si es exactamente 1: se devuelve el original.
    /// El tope por evento lo aplica quien llama usando <see cref="Cap"/>.
    /// </summary>
    public static class DropMath
    {
        private static readonly Random s_rng = new Random(Environment.TickCount ^ (int)DateTime.UtcNow.Ticks);

        /// <summary>
        /// Escala n por m con redondeo probabilístico: la parte fraccionaria es la probabilidad de sumar una unidad.
        /// </summary>
        public static int ScaleUnits(int n, float m)
        {
            return ScaleUnits(n, m, s_rng.NextDouble());
        }

        /// <summary>Variante determinista para tests: roll ∈ [0,1] es el dado ya lanzado.</summary>
        public static int ScaleUnits(int n, float m, double roll)
        {
            // Non-positive counts, an exact 1, NaN and infinity all return n unchanged.
            if (n <= 0 || m == 1f || float.IsNaN(m) || float.IsInfinity(m)) return n;
            // A negative multiplier acts as 0.
            if (m < 0f) m = 0f;

            // El producto se calcula en double.
            double scaled = (double)n * m;
            int floor = (int)Math.Floor(scaled);
            double frac = scaled - floor;                 // parte fraccionaria

            // For example, n=3 and m=1.5 give 4.5. The floor is 4, with a 50% chance of 5, so the
            // average is 4.5.
            if (roll < frac) floor++;                     // con probabilidad frac se suma una unidad

            // With m of at least 1, the result is never below n.
            if (m >= 1f && floor < n) floor = n;          // nunca por debajo del original al subir

            return Math.Max(0, floor);
        }

        /// <summary>
        /// Tope por evento (maxUnitsPerEvent). 0 = sin tope. Protege el rendimiento.
        /// El tope nunca deja a un ítem por debajo de su cantidad de partida.
        /// </summary>
        public static int Cap(int scaled, int vanilla, int maxUnitsPerEvent)
        {
            if (maxUnitsPerEvent <= 0) return scaled;
            if (scaled <= maxUnitsPerEvent) return scaled;
            // For example, scaled=60 with max=40 and vanilla=50 gives 50; the cap never cuts below
            // the starting amount.
            return Math.Max(vanilla, maxUnitsPerEvent);
        }
    }
}

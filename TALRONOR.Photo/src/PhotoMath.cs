using UnityEngine;

namespace TALRONOR.Photo
{
    /// <summary>
    /// Funciones puras de la cámara de foto: sin estado de juego, comprobables.
    /// </summary>
    public static class PhotoMath
    {
        public const float MinFov = 10f;
        public const float MaxFov = 100f;
        public const float MaxRoll = 45f;
        public const float MaxAperture = 0.9f;

        /// <summary>
        /// Factor de zoom: <paramref name="scroll"/>>0 acerca (menos FOV). Multiplicativo, en
        /// porcentaje del FOV actual, para que cada paso se sienta igual en cualquier FOV.
        /// </summary>
        public static float Zoom(float fov, float scroll, float stepPercent)
        {
            // A scroll below 1e-5 counts as no input, and the FOV is still clamped so an
            // out-of-range value comes back in range.
            if (Mathf.Abs(scroll) < 1e-5f) return Mathf.Clamp(fov, MinFov, MaxFov);
            // The step percent is clamped to 1..50 and divided by 100, so each notch changes the
            // FOV by 1% to 50%; for example 10 gives a factor of 0.9 zooming in and 1.1 zooming
            // out.
            float step = Mathf.Clamp(stepPercent, 1f, 50f) / 100f;
            float factor = 1f - Mathf.Sign(scroll) * step;
            return Mathf.Clamp(fov * factor, MinFov, MaxFov);
        }

        /// <summary>
        /// Escala de los giros del ratón respecto al FOV vanilla: con zoom adelante los
        /// mismos píxeles apuntan más fino, como en cualquier cámara real.
        /// </summary>
        public static float LookScale(float fov, float baseFov)
        {
            if (baseFov <= 0f) return 1f;
            // Below 0.1 or above 1.5 the look speed stops following the FOV, so a narrow zoom
            // never freezes the view and a wide one never overshoots.
            return Mathf.Clamp(fov / baseFov, 0.1f, 1.5f);
        }

        /// <summary>
        /// Giro en torno al eje de mirada, en grados, limitado.
        /// </summary>
        public static float Roll(float roll, float delta)
            => Mathf.Clamp(roll + delta, -PhotoMath.MaxRoll, PhotoMath.MaxRoll);

        /// <summary>Avance de la hora del día dentro de [0,1).</summary>
        public static float TimeOfDay(float fraction, float delta)
            => Mathf.Repeat(fraction + delta, 1f);

        /// <summary>
        /// Mezcla de los cuatro periodos del día para <paramref name="f"/> en [0,1):
        /// X en torno a medianoche, Y a mediodía, Z hacia 0.26 y W hacia 0.74;
        /// X+Y+Z+W suman 1.
        /// </summary>
        /// <remarks>
        /// La mezcla es continua; las transiciones fijan la anchura de los tramos Z y W.
        /// </remarks>
        public static Vector4 DayWeights(float f, float transitionL, float transitionH)
        {
            // The square root widens the peaks: at f=0.125 the midnight weight is sqrt(0.5), about
            // 0.71, not 0.5.
            float night = Mathf.Pow(Mathf.Max(Mathf.Clamp01(1f - f / 0.25f), Mathf.Clamp01((f - 0.75f) / 0.25f)), 0.5f);
            float day = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(f - 0.5f) / 0.25f), 0.5f);
            // This is a tent around 0.26, transitionL wide before it and transitionH wide after; a
            // zero transition gives a division by zero, and Clamp01 decides what comes out.
            float morning = Mathf.Min(Mathf.Clamp01(1f - (f - 0.26f) / -transitionL), Mathf.Clamp01(1f - (f - 0.26f) / transitionH));
            float evening = Mathf.Min(Mathf.Clamp01(1f - (f - 0.74f) / -transitionH), Mathf.Clamp01(1f - (f - 0.74f) / transitionL));
            float total = night + day + morning + evening;
            // A total that is all zero falls back to pure day, so the division never runs on zero.
            return total <= 1e-6f ? new Vector4(0f, 1f, 0f, 0f) : new Vector4(night / total, day / total, morning / total, evening / total);
        }

        /// <summary>Hora y minuto, HH:MM, de la fracción del día.</summary>
        public static string Clock(float fraction)
        {
            // Repeat wraps values outside [0,1), so 1.25 reads as 06:00 and -0.25 reads as 18:00.
            int total = Mathf.FloorToInt(Mathf.Repeat(fraction, 1f) * 24f * 60f);
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }

        /// <summary>Velocidad de vuelo, con los multiplicadores de los modificadores, nunca
        /// en negativo.</summary>
        public static float Speed(float baseSpeed, bool fast, bool slow, float fastMul, float slowMul)
        {
            float speed = Mathf.Max(0f, baseSpeed);
            if (fast) speed *= Mathf.Max(1f, fastMul);
            // The slow multiplier is clamped to 0.05..1, so slow never stops the flight and never
            // speeds it up.
            if (slow) speed *= Mathf.Clamp(slowMul, 0.05f, 1f);
            return speed;
        }
    }
}

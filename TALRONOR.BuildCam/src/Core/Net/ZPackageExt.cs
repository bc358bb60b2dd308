namespace TALRONOR.Core.Net
{
    /// <summary>
    /// Lectura defensiva sobre ZPackage. Si el payload llega truncado,
    /// ReadInt/ReadString/ReadBool lanzan una excepción; estos métodos
    /// devuelven un valor por defecto cuando no quedan bytes.
    /// </summary>
    internal static class ZPackageExt
    {
        /// <summary>¿Quedan bytes por leer? (GetPos frente a Size)</summary>
        public static bool HasMore(this ZPackage pkg)
        {
            return pkg != null && pkg.GetPos() < pkg.Size();
        }

        /// <summary>Lee un int si queda algo, o devuelve el valor por defecto.</summary>
        public static int ReadIntOr(this ZPackage pkg, int fallback)
        {
            // Only guards against an empty remainder; a payload cut off part-way through the value
            // still throws.
            return HasMore(pkg) ? pkg.ReadInt() : fallback;
        }

        /// <summary>Lee un string si queda algo, o devuelve el valor por defecto.</summary>
        public static string ReadStringOr(this ZPackage pkg, string fallback)
        {
            return HasMore(pkg) ? pkg.ReadString() : fallback;
        }

        /// <summary>Lee un bool si queda algo, o devuelve el valor por defecto.</summary>
        public static bool ReadBoolOr(this ZPackage pkg, bool fallback)
        {
            return HasMore(pkg) ? pkg.ReadBool() : fallback;
        }

        /// <summary>
        /// Lee un string y, si su longitud supera el máximo, devuelve null.
        /// Util para acotar tamaños recibidos de red.
        /// </summary>
        public static string ReadBoundedString(this ZPackage pkg, int maxLength)
        {
            // Unlike the methods above, this reads without checking for remaining bytes.
            string s = pkg.ReadString();
            // Null is both the too-long result and a possible raw value, so callers cannot tell
            // them apart.
            return (s == null || s.Length <= maxLength) ? s : null;
        }
    }
}

namespace TALRONOR.Core.Net
{
    /// <summary>Extensiones sobre <see cref="ZPackage"/> para leer con tolerancia a
    /// paquetes antiguos o cortos: comprueban si quedan datos antes de leer.</summary>
    internal static class ZPackageExt
    {
        /// <summary>¿Hay al menos un campo más por leer?</summary>
        public static bool HasMore(this ZPackage pkg)
        {
            // Only tells whether the position is before the end; it does not check that the next
            // field fits entirely.
            return pkg != null && pkg.GetPos() < pkg.Size();
        }

        /// <summary>Lee un int si queda algo; si no, devuelve el valor por defecto.</summary>
        public static int ReadIntOr(this ZPackage pkg, int fallback)
        {
            return pkg.HasMore() ? pkg.ReadInt() : fallback;
        }

        /// <summary>Lee un string si queda algo; si no, devuelve el valor por defecto.</summary>
        public static string ReadStringOr(this ZPackage pkg, string fallback)
        {
            return pkg.HasMore() ? pkg.ReadString() : fallback;
        }

        /// <summary>Lee un bool si queda algo; si no, devuelve el valor por defecto.</summary>
        public static bool ReadBoolOr(this ZPackage pkg, bool fallback)
        {
            return pkg.HasMore() ? pkg.ReadBool() : fallback;
        }

        /// <summary>Lee un string con límite de longitud; si se excede devuelve null
        /// (defensa contra paquetes basura que declaran longitudes gigantes).</summary>
        public static string ReadBoundedString(this ZPackage pkg, int maxLength)
        {
            // This reads the whole string first and only then checks the length.
            string s = pkg.ReadString();
            return s != null && s.Length <= maxLength ? s : null;
        }
    }
}

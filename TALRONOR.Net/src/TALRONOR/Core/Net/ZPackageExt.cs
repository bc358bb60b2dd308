namespace TALRONOR.Core.Net
{
    /// <summary>
    /// Auxiliares de lectura de <see cref="ZPackage"/>. Los mensajes llevan los campos nuevos al final;
    /// un peer antiguo los omite y hay que usar valor por defecto sin leer de más
    /// (excepción en el reader):
    /// <code>
    ///   if (pkg.HasMore())  m_set = pkg.ReadBool();   // versión 2
    ///   if (pkg.HasMore())  m_armor = pkg.ReadInt();  // versión 3
    /// </code>
    /// </summary>
    internal static class ZPackageExt
    {
        public static bool HasMore(this ZPackage pkg)
        {
            // A null package counts as having no more data.
            return pkg != null && pkg.GetPos() < pkg.Size();
        }

        /// <summary>Lee un <c>int</c> final y, si ya no queda nada, deja el valor por defecto.</summary>
        public static int ReadIntOr(this ZPackage pkg, int fallback)
        {
            return pkg.HasMore() ? pkg.ReadInt() : fallback;
        }

        public static string ReadStringOr(this ZPackage pkg, string fallback)
        {
            return pkg.HasMore() ? pkg.ReadString() : fallback;
        }

        public static bool ReadBoolOr(this ZPackage pkg, bool fallback)
        {
            return pkg.HasMore() ? pkg.ReadBool() : fallback;
        }

        /// <summary>Lee un string con cota y devuelve null si supera el límite, para no reservar memoria por un dato de red sin más techo que el protocolo.</summary>
        public static string? ReadBoundedString(this ZPackage pkg, int maxLength)
        {
            // Unlike the other helpers, this one always reads and does not check HasMore first.
            string value = pkg.ReadString();
            return value != null && value.Length <= maxLength ? value : null;
        }
    }
}

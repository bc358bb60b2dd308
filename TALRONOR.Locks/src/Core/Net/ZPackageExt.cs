namespace TALRONOR.Core.Net
{
    // Lectura de paquetes que tolera campos ausentes al final: si no queda nada por leer se devuelve el
    // valor de reserva.
    internal static class ZPackageExt
    {
        public static bool HasMore(this ZPackage pkg)
        {
            // Reads position against size; a null package reports nothing left to read.
            return pkg != null && pkg.GetPos() < pkg.Size();
        }

        public static int ReadIntOr(this ZPackage pkg, int fallback)
        {
            // Only the end of the packet is detected. A field that is present but truncated still
            // reaches the raw read.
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

        // Lee un string y lo descarta (null) si pasa de maxLength.
        public static string ReadBoundedString(this ZPackage pkg, int maxLength)
        {
            // The whole string is read before the check, so the packet position still advances
            // past an oversized string.
            string value = pkg.ReadString();
            return value == null || value.Length <= maxLength ? value : null;
        }
    }
}

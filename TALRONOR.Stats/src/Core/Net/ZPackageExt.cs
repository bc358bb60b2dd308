namespace TALRONOR.Core.Net
{
    internal static class ZPackageExt
    {
        /// <summary>True when the reader is not yet at the end of the packet.</summary>
        public static bool HasMore(this ZPackage pkg)
        {
            // A null package counts as exhausted, so every ReadXOr on null returns its fallback.
            return pkg != null && pkg.GetPos() < pkg.Size();
        }

        /// <summary>
        /// Lets old payloads grow new trailing fields without breaking the deployed client or server:
        /// an absent field reads as the caller's fallback instead of throwing.
        /// </summary>
        public static int ReadIntOr(this ZPackage pkg, int fallback)
        {
            return HasMore(pkg) ? pkg.ReadInt() : fallback;
        }

        public static string ReadStringOr(this ZPackage pkg, string fallback)
        {
            return HasMore(pkg) ? pkg.ReadString() : fallback;
        }

        public static bool ReadBoolOr(this ZPackage pkg, bool fallback)
        {
            return HasMore(pkg) ? pkg.ReadBool() : fallback;
        }

        /// <summary>
        /// Reads a string only when it fits the caller's documented cap. A remote client supplies these
        /// values, so an unbounded read would let a hostile peer hand over an arbitrarily large string.
        /// Returns null for a null or oversized field; the caller substitutes its hostile-safe fallback.
        /// </summary>
        public static string ReadBoundedString(this ZPackage pkg, int maxLength)
        {
            // The full string is read before its length is checked; the cap limits what is kept,
            // not what is read.
            string value = pkg.ReadString();
            return value != null && value.Length <= maxLength ? value : null;
        }
    }
}

namespace TALRONOR.Core.Net
{
    /// <summary>
    /// Defensive helpers for reading RPC payloads. A payload may come from a mismatched or hostile client, so the
    /// reads fall back to a default instead of running past the end.
    /// </summary>
    internal static class ZPackageExt
    {
        /// <summary>True while unread bytes remain.</summary>
        public static bool HasMore(this ZPackage pkg)
            => pkg != null && pkg.GetPos() < pkg.Size();

        /// <summary>Reads an int, or <paramref name="fallback"/> when the payload ran out.</summary>
        public static int ReadIntOr(this ZPackage pkg, int fallback)
            => pkg.HasMore() ? pkg.ReadInt() : fallback;

        /// <summary>Reads a string, or <paramref name="fallback"/> when the payload ran out.</summary>
        public static string ReadStringOr(this ZPackage pkg, string fallback)
            => pkg.HasMore() ? pkg.ReadString() : fallback;

        /// <summary>Reads a bool, or <paramref name="fallback"/> when the payload ran out.</summary>
        public static bool ReadBoolOr(this ZPackage pkg, bool fallback)
            => pkg.HasMore() ? pkg.ReadBool() : fallback;

        /// <summary>
        /// Reads a string and returns it only when it fits within <paramref name="maxLength"/> characters; otherwise
        /// returns null.
        /// </summary>
        public static string ReadBoundedString(this ZPackage pkg, int maxLength)
        {
            var text = pkg.HasMore() ? pkg.ReadString() : null;
            // A payload that ran out, a null string and one longer than maxLength give null, so
            // callers treat null as rejected. A maxLength of 0 accepts only the empty string.
            return text != null && text.Length <= maxLength ? text : null;
        }
    }
}

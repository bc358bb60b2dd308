/*
 * Extension readers for the game's network package. They compare the read position with the
 * package size before reading and return the caller's fallback when nothing remains.
 * ReadBoundedString skips that check, always reads, and returns null for a string longer than the
 * limit.
 */
namespace TALRONOR.Core.Net
{
    // Convenience readers for the game's ZPackage that fall back when the package is exhausted.
    internal static class ZPackageExt
    {
        public static bool HasMore(this ZPackage pkg)
        {
            // A null package counts as exhausted, so the fallback readers return their fallback
            // for it instead of reading.
            return pkg != null && pkg.GetPos() < pkg.Size();
        }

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

        public static string ReadBoundedString(this ZPackage pkg, int maxLength)
        {
            string value = pkg.ReadString();
            return value != null && value.Length <= maxLength ? value : null;
        }
    }
}

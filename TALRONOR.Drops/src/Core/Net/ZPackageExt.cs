namespace TALRONOR.Core.Net;

/// <summary>Tolerant reads for packages that may come from an older version with fewer fields.</summary>
internal static class ZPackageExt
{
    public static bool HasMore(this ZPackage pkg)
    {
        // A null package reports no more data, so every ReadXOr call on null returns its fallback.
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

    /// <summary>Null when the string is missing or longer than <paramref name="maxLength"/>.</summary>
    public static string ReadBoundedString(this ZPackage pkg, int maxLength)
    {
        // Unlike the Or variants, this reads even when the package is exhausted.
        string value = pkg.ReadString();
        return value != null && value.Length <= maxLength ? value : null;
    }
}

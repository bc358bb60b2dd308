using Splatform;

namespace TALRONOR.Core.Net;

/// <summary>Lecturas tolerantes de <see cref="ZPackage"/>: si no quedan datos se devuelve el valor de reserva
/// en lugar de leer más allá del final.</summary>
internal static class ZPackageExt
{
    /// <summary>Quedan datos por leer (<c>GetPos() &lt; Size()</c>); false para un paquete nulo.</summary>
    public static bool HasMore(this ZPackage pkg) => pkg != null && pkg.GetPos() < pkg.Size();

    /// <summary>
    /// A null package reads as empty and returns the fallback instead of throwing.
    /// </summary>
    public static int ReadIntOr(this ZPackage pkg, int fallback) => pkg.HasMore() ? pkg.ReadInt() : fallback;

    public static string ReadStringOr(this ZPackage pkg, string fallback) => pkg.HasMore() ? pkg.ReadString() : fallback;

    public static bool ReadBoolOr(this ZPackage pkg, bool fallback) => pkg.HasMore() ? pkg.ReadBool() : fallback;

    /// <summary>Lee una cadena y la descarta (null) si es nula o supera <paramref name="maxLength"/>.</summary>
    public static string ReadBoundedString(this ZPackage pkg, int maxLength)
    {
        string s = pkg.ReadString();
        // Example: with maxLength 10, an 11-character string yields null, the same as a missing
        // string.
        return s != null && s.Length <= maxLength ? s : null;
    }
}

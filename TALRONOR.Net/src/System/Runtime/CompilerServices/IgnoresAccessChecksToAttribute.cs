/*
 * Declares an assembly-level attribute that accepts an assembly name but stores nothing.
 */
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// It can be applied once for each assembly name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}

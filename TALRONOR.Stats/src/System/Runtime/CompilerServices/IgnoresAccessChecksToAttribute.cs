/*
 * Assembly attribute that the runtime honours, letting this code reach another assembly's
 * non-public members.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsageAttribute(AttributeTargets.Assembly, AllowMultiple = true)] internal sealed class IgnoresAccessChecksToAttribute : Attribute { public IgnoresAccessChecksToAttribute(string assemblyName) {} }
}

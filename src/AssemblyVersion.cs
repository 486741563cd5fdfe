/*
 * Sets the assembly version from one shared constant.
 */
using System.Reflection;

[assembly: AssemblyVersion(AssemblyVersion.ProductVersion)]

class AssemblyVersion
{
    /// <summary>
    /// Must stay const, because attribute arguments need compile-time values.
    /// </summary>
    public const string ProductVersion = "1.0.15.29";
}

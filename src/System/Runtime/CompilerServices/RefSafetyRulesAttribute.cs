/*
 * Declares a module-level attribute, allowed once per module, that stores one integer version.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class RefSafetyRulesAttribute(int version) : Attribute
{
    public readonly int Version = version;
}

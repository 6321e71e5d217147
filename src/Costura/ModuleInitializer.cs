namespace Costura
{
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Attaches the AssemblyLoader when the module loads, before Main is compiled and asks for
    /// AlphaFS, which only the embedded resource costura.alphafs.dll holds.
    /// </summary>
    internal static class ModuleInitializer
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoader.Attach();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 lacks this attribute; the compiler only needs it declared.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

/*
 * Declares native C++ types to managed code as empty structs marked NativeCppClass, whose only
 * layout is a fixed byte count. Their contents are reached by address, never through fields. The b
 * namespace also holds the three-step startup state enum and two small helper types.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Sizes of 4 and 8 bytes reserve room for data kept at that address; size 1 is the smallest a
/// struct may have.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HINSTANCE__
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct D3D9AppStereo
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct D3D10AppStereo
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct D3D11AppStereo
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct D3D9App3DVision
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct D3D10App3DVision
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct D3D11App3DVision
{
}

namespace Dravorix
{
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    [NativeCppClass]
    internal struct App
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    [NativeCppClass]
    internal struct Engine
    {
    }
}

namespace b
{
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct LanguageSupport
    {
    }

    // The context whose first 4 bytes hold the message handle.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct q
    {
    }

    internal static class ThisModule
    {
    }

    internal class Progress
    {
        internal enum State
        {
            forward
        }
    }

    /// <summary>
    /// Native startup moves through these steps in order; NeedsNativeInitialization answers false
    /// while the state is __initializing.
    /// </summary>
    internal enum __enative_startup_state
    {
        __uninitialized,
        __initializing,
        __initialized
    }
}

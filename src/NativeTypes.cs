using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The C++ exception's message block: the text pointer and whether it must be freed.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct __std_exception_data
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _EXCEPTION_POINTERS
{
}

/// <summary>
/// The first eight bytes hold the GCHandle value that AllocateHandle stores.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct gcroot
{
}

/// <summary>
/// Only the threshold, the first double, is set by InitializeD4COption.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct D4COption
{
}

internal enum __scrt_native_startup_state
{
    uninitialized
}

/// <summary>
/// The C runtime's FILE, only ever handled through a pointer.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _iobuf
{
}

/// <summary>
/// The F0 analysis parameters of Analysis: sampling rate, frame period in milliseconds, the number
/// of frames, and each frame's time in seconds and F0 in hertz (0 where unvoiced).
/// </summary>
internal unsafe struct Params
{
    public int fs;

    public double frame_period;

    public int f0_length;

    public double* time_axis;

    public double* f0;
}

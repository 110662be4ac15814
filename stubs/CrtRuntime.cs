// Stand-in for the C++/CLI runtime's start-up and unload plumbing that the compiler linked into
// Module1. On .NET there is no native start-up to run, so these members only let Module1 compile
// and load: the flags and counters keep their defaults and the stages do nothing. The lock object
// behind lockHandle is real, since the lock helpers of Module1 read it through GetLockHandle.
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static bool jq;

    internal static bool jw;

    internal static bool jo;

    internal static bool jt;

    internal static int jr;

    internal unsafe static delegate*<void>* lu;

    internal unsafe static delegate*<void>* ly;

    internal static ulong lv;

    internal static uint __scrt_native_dllmain_reason;

    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    internal static bool qy()
    {
        return false;
    }

    internal static bool qz()
    {
        return false;
    }

    internal static void rc()
    {
    }

    internal unsafe static void rq(d.LanguageSupport* support)
    {
    }

    internal static void rt()
    {
    }

    internal static void _app_exit_callback()
    {
    }

    internal static void _exit_callback()
    {
    }

    internal unsafe static void __ehvec_dtor(void* ptr, ulong size, ulong count, delegate*<void*, void> destructor)
    {
    }

    internal unsafe static void sg(object value)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal static object sh()
    {
        ValueType handle = GetLockHandle();
        return handle != null ? ((GCHandle)handle).Target : null;
    }

    internal unsafe static void si()
    {
        ValueType handle = GetLockHandle();
        if (handle != null)
        {
            ((GCHandle)handle).Free();
            lockHandle = null;
        }
    }
}

// Stand-in for the C++/CLI runtime's start-up and unload plumbing that the compiler linked into
// Module1. On .NET there is no native start-up to run, so these members only let Module1 compile
// and load: the flags and counters keep their defaults and the stages do nothing. The lock object
// behind lockHandle is real, since the lock helpers of Module1 read it through GetLockHandle.
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static bool perProcessInitialized;

    internal static bool nativeInitialized;

    internal static bool processStartupFlag;

    internal static bool nativeStartedByModule;

    internal static int domainCount;

    internal unsafe static delegate*<void>* __onexitbegin_m;

    internal unsafe static delegate*<void>* __onexitend_m;

    internal static ulong __exit_list_size;

    internal static uint __scrt_native_dllmain_reason;

    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    internal static bool HasPerProcess()
    {
        return false;
    }

    internal static bool HasNative()
    {
        return false;
    }

    internal static void InitializeDefaultDomainCore()
    {
    }

    internal unsafe static void InitializeCore(d.LanguageSupport* support)
    {
    }

    internal static void UninitializeDefaultDomain()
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

    internal unsafe static void StoreLockHandle(object value)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal static object GetLockObject()
    {
        ValueType handle = GetLockHandle();
        return handle != null ? ((GCHandle)handle).Target : null;
    }

    internal unsafe static void FreeLockHandle()
    {
        ValueType handle = GetLockHandle();
        if (handle != null)
        {
            ((GCHandle)handle).Free();
            lockHandle = null;
        }
    }
}

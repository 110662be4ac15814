/*
 * Manages loading and unloading this module in an application domain, and also provides small
 * native bindings and numeric helpers. Initialize counts the domain in domainCount and runs the
 * core start-up. If that start-up fails, Initialize throws a ModuleLoadException carrying
 * whichever stage message was last written into the LanguageSupport handle. OnDomainUnload and
 * Cleanup undo the count, run the exit callbacks, and tear down the default domain when the count
 * reaches zero. A reference-counted Monitor lock gates the setup of the encoded 32-entry
 * exit-callback lists. The rest binds libc and KERNEL32 routines and supplies min/max, FFT sizing,
 * frame counting, rounding, a normal-like random source and a three-value sort.
 */
using System;
using System.Security;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// Every static here carries FixedAddressValueType, which keeps the field at one address for
    /// the life of the domain so native code can hold a pointer to it. This one is the end of the
    /// app-domain exit list, stored encoded; begin equal to end means the list is empty.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Set to 1 through Interlocked.Exchange by the first OnDomainUnload that passes its gate; any
    /// later event sees 1 and returns at once.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadStarted;

    [FixedAddressValueType]
    internal static d.Progress nativeProgress;

    [FixedAddressValueType]
    internal static d.Progress processProgress;

    [FixedAddressValueType]
    internal static int domainInitialized;

    [FixedAddressValueType]
    internal static bool startupFlag;

    [FixedAddressValueType]
    internal static d.Progress domainProgress;

    [FixedAddressValueType]
    internal static d.Progress vtableProgress;

    /// <summary>
    /// Raw GCHandle value for the lock object; null means no handle is stored and GetLockHandle
    /// returns null.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* lockHandle;

    /// <summary>
    /// Number of AddLockReference calls not yet matched by RemoveLockReference.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockCount;

    /// <summary>
    /// Capacity of the app-domain exit list in entries, set to 32 together with its 256-byte
    /// buffer.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;

    /// <summary>
    /// Start of the app-domain exit list, kept encoded through EncodePointer, so it must pass
    /// through DecodePointer before it can be dereferenced.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* EncodePointer(void* _Ptr);

    [DllImport("libc", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* AllocateNative(ulong size);

    [DllImport("libc", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void FreeNative(void* pointer);

    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __ExceptionPtrDestroy(void* exceptionPointer);

    [DllImport("libc", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void delete(void* pointer);

    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __std_exception_copy(__std_exception_data* source, __std_exception_data* destination);

    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __ExceptionPtrCopy(void* destination, void* source);

    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* memmove(void* destination, void* source, ulong count);

    [DllImport("libc", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void FreeNative(void* pointer, ulong size);

    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __std_exception_destroy(__std_exception_data* data);

    [DllImport("libc", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* @new(ulong size);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* _getFiberPtrId();

    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint milliseconds);

    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* pointers);

    /// <summary>
    /// The file name goes over as a raw sbyte pointer that must end in a zero byte, while the mode
    /// is marshalled from a managed string.
    /// </summary>
    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern _iobuf* fopen(sbyte* _FileName, string _Mode);

    [DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int fclose(_iobuf* _Stream);

    internal static int MyMaxInt(int x, int y)
    {
        int result;
        if (x <= y)
        {
            result = y;
        }
        else
        {
            result = x;
        }
        return result;
    }

    internal static int MyMinInt(int x, int y)
    {
        int result;
        if (x >= y)
        {
            result = y;
        }
        else
        {
            result = x;
        }
        return result;
    }

    /// <summary>
    /// Divides three times the sample rate by fft_size minus three. For fs 48000 and fft_size 2048
    /// this is 144000 / 2045 ≈ 70.4. The arithmetic is in double, so an fft_size of 3 yields
    /// infinity instead of throwing.
    /// </summary>
    internal static double GetF0FloorForCheapTrick(int fs, int fft_size)
    {
        return fs * 3.0 / (fft_size - 3.0);
    }

    /// <summary>
    /// Dividing the natural log by ln 2 gives log2 of sample, and truncating then adding one
    /// selects the next power of two. For 1000, log2 is about 9.97, truncated to 9, plus one gives
    /// 10, so the result is 1024.
    /// </summary>
    internal static int GetSuitableFFTSize(int sample)
    {
        return (int)Math.Pow(2.0, (int)(Math.Log(sample) / 0.6931471805599453) + 1.0);
    }

    internal unsafe static void DestroyExceptionPtr(std.exception_ptr* target)
    {
        __ExceptionPtrDestroy(target);
    }

    [SpecialName]
    internal unsafe static std.exception_ptr* AssignExceptionPtr(std.exception_ptr* target, std.exception_ptr* _Rhs)
    {
        __ExceptionPtrCopy(target, _Rhs);
        return target;
    }

    /// <summary>
    /// Writes zero into the first eight bytes of target and returns target so calls can chain.
    /// </summary>
    [SpecialName]
    internal unsafe static std._Container_base12* CopyContainerBase(std._Container_base12* target, std._Container_base12* source)
    {
        *(long*)target = 0L;
        return target;
    }

    /// <summary>
    /// When _Parent is not null, copies its first eight bytes into the iterator's first eight
    /// bytes; a null parent leaves the iterator as it was.
    /// </summary>
    internal unsafe static void AdoptContainer(std._Iterator_base12* iterator, std._Container_base12* _Parent)
    {
        if (_Parent != null)
        {
            *(long*)iterator = *(long*)_Parent;
        }
    }

    [SpecialName]
    internal unsafe static std.ap* AssignAp(std.ap* target, std.ap* source)
    {
        return target;
    }

    /// <summary>
    /// When either argument is NaN the comparison is false and y is returned; on a tie y is also
    /// returned.
    /// </summary>
    internal static double MyMaxDouble(double x, double y)
    {
        double result;
        if (x > y)
        {
            result = x;
        }
        else
        {
            result = y;
        }
        return result;
    }

    /// <summary>
    /// Follows the same rule as MyMaxDouble: whenever the comparison is false, including for NaN, y
    /// is returned.
    /// </summary>
    internal static double MyMinDouble(double x, double y)
    {
        double result;
        if (x < y)
        {
            result = x;
        }
        else
        {
            result = y;
        }
        return result;
    }

    /// <summary>
    /// Writes 0.85 into the first double of the option block; no other field is set here.
    /// </summary>
    internal unsafe static void InitializeD4COption(D4COption* option)
    {
        *(double*)option = 0.85;
    }

    internal unsafe static double* UnwrapPointer(double* _Src)
    {
        return _Src;
    }

    /// <summary>
    /// Compares with the built-in &lt; operator, so NaN on either side gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsLess(std.less* predicate, double* _Left, double* _Right)
    {
        return *_Left < *_Right;
    }

    internal unsafe static void Swap(double* _Left, double* _Right)
    {
        double temp = *_Left;
        *_Left = *_Right;
        *_Right = temp;
    }

    internal unsafe static double* Forward(double* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Sorts the three values ascending in place, comparing with &lt; directly. Trace 3, 1, 2: the
    /// first test swaps them to 1, 3, 2. Then last 2 is below middle 3, so those swap to 1, 2, 3.
    /// The moved 2 is not below 1, so the first slot stays.
    /// </summary>
    internal unsafe static void SortThree(double* _First, double* _Mid, double* _Last, std.less* _Pred)
    {
        double first;
        double last;
        double mid = *_Mid;
        first = *_First;
        if (mid < first)
        {
            double moved = mid;
            *_Mid = first;
            *_First = moved;
        }
        last = *_Last;
        if (last < *_Mid)
        {
            double moved = last;
            *_Last = *_Mid;
            *_Mid = moved;
            // The value just moved into the middle may be smaller than the first, so one more
            // comparison is needed to finish the order.
            first = *_First;
            if (moved < first)
            {
                *_Mid = first;
                *_First = moved;
            }
        }
    }

    internal unsafe static void SwapElements(double* _Left, double* _Right)
    {
        double temp = *_Left;
        *_Left = *_Right;
        *_Right = temp;
    }

    internal unsafe static double** ForwardPointer(double** _Arg)
    {
        return _Arg;
    }

    internal unsafe static std._Really_trivial_ptr_iterator_tag* GetIteratorCategory(std._Really_trivial_ptr_iterator_tag* tag, double** first, double** last)
    {
        return tag;
    }

    /// <summary>
    /// Returns 1 for x above zero and 0 for zero or negative x.
    /// </summary>
    internal static int IsPositive(int x)
    {
        return ((x > 0) ? 1 : 0);
    }

    /// <summary>
    /// For nonnegative input this equals floor(x_length * 1000 / fs / frame_period) + 1. Truncating
    /// the negative quotient toward zero, then subtracting it from 1, acts as a floor on the
    /// positive quotient. For x_length 16001, fs 16000 and frame_period 5, −200.0625 truncates to
    /// −200, giving 201.
    /// </summary>
    internal static int GetSamplesForDIO(int fs, int x_length, double frame_period)
    {
        return 1 - (int)(x_length * -1000.0 / fs / frame_period);
    }

    /// <summary>
    /// ip[0] is read as tableSize and passed on. A nonnegative isgn runs cftfsub, and a negative
    /// one runs cftbsub.
    /// </summary>
    internal unsafe static void cdft(int n, int isgn, double* a, int* ip, double* w)
    {
        int tableSize = *ip;
        if (isgn >= 0)
        {
            cftfsub(n, a, ip, tableSize, w);
        }
        else
        {
            cftbsub(n, a, ip, tableSize, w);
        }
    }

    /// <summary>
    /// Rounds halves away from zero: 2.5 gives 3 and −2.5 gives −3. Zero takes the negative branch
    /// and still gives 0, since (int)(−0.5) truncates to 0.
    /// </summary>
    internal static int matlab_round(double x)
    {
        if (x > 0.0)
        {
            return (int)(x + 0.5);
        }
        return (int)(x - 0.5);
    }

    /// <summary>
    /// Restores the four xorshift128 state words to fixed seeds, so the randn sequence after a
    /// reseed repeats exactly.
    /// </summary>
    internal static void randn_reseed()
    {
        randn_x = 123456789u;
        randn_y = 362436069u;
        randn_z = 521288629u;
        randn_w = 88675123u;
    }

    /// <summary>
    /// Approximates a standard normal value by summing twelve uniform draws and subtracting six.
    /// Each draw is the top 28 bits of randn_w, and the constant 2^−28 scales the sum so each draw
    /// counts as a value in [0, 1). The result therefore lies in [−6, 6), with mean 0 and variance
    /// 1.
    /// </summary>
    internal static double randn()
    {
        uint firstSum = 0u;
        uint secondSum = 0u;
        // Each block is one xorshift128 step: the oldest word is shifted and mixed, the state
        // words rotate, and the result is folded into randn_w.
        uint mix = randn_x << 11;
        mix ^= randn_x;
        randn_x = randn_y;
        randn_y = randn_z;
        randn_z = randn_w;
        randn_w = (randn_w >> 11 ^ mix) >> 8 ^ randn_w ^ mix;
        // Draw one of twelve: one comes here, ten come from the five loop passes, and one comes
        // after the loop.
        uint extraSum = randn_w >> 4;
        uint remaining = 5u;
        do
        {
            uint innerMix = randn_x << 11;
            innerMix ^= randn_x;
            randn_x = randn_y;
            randn_y = randn_z;
            randn_z = randn_w;
            randn_w = (randn_w >> 11 ^ innerMix) >> 8 ^ randn_w ^ innerMix;
            firstSum += randn_w >> 4;
            mix = randn_x << 11;
            mix ^= randn_x;
            randn_x = randn_y;
            randn_y = randn_z;
            randn_z = randn_w;
            randn_w = (randn_w >> 11 ^ mix) >> 8 ^ randn_w ^ mix;
            secondSum += randn_w >> 4;
            remaining--;
        }
        while (remaining > 0);
        uint lastMix = randn_x << 11;
        lastMix ^= randn_x;
        randn_x = randn_y;
        randn_y = randn_z;
        randn_z = randn_w;
        randn_w = (randn_w >> 11 ^ lastMix) >> 8 ^ randn_w ^ lastMix;
        extraSum += randn_w >> 4;
        // The largest possible total is 12 × (2^28 − 1), which is below 2^32, so the uint
        // additions cannot wrap before the conversion to double.
        return (secondSum + firstSum + extraSum) * 3.725290298461914E-9 - 6.0;
    }

    /// <summary>
    /// Runs FixF0 twice, seeding the second pass with the first result. A first result that is not
    /// positive or exceeds twice initial_f0 returns 0.0 instead; for example, with initial_f0 of
    /// 100, anything above 200 is rejected.
    /// </summary>
    internal unsafe static double EstimateRefinedF0(double* power_spectrum, double* numerator_i, int fft_size, int fs, double initial_f0)
    {
        double estimate = FixF0(power_spectrum, numerator_i, fft_size, fs, initial_f0, 2);
        if (!(estimate <= 0.0) && !(estimate > initial_f0 * 2.0))
        {
            return FixF0(power_spectrum, numerator_i, fft_size, fs, estimate, 6);
        }
        return 0.0;
    }

    /// <summary>
    /// Always throws. The exception keeps innerException as its cause and nestedException in its
    /// NestedException property.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(System.Exception innerException, System.Exception nestedException)
    {
        throw new d.ModuleLoadExceptionHandlerException(d.ModuleLoadException.Nested, innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new d.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, System.Exception innerException)
    {
        throw new d.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds handler to the module uninitializer's list; RegisterUnloadEvents uses this to hook
    /// OnDomainUnload.
    /// </summary>
    internal static void RegisterUnloadHandler(System.EventHandler handler)
    {
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // Returns true only when __scrt_native_dllmain_reason is above 1; the values 0 and 1 both
        // give false.
        return __scrt_native_dllmain_reason > 1u;
    }

    [SecuritySafeCritical]
    internal unsafe static int KeepAliveCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // Returns true when the per-process part exists and is not yet initialized. It also
        // returns true when the native part exists, is not initialized, and native startup is
        // still in its uninitialized state. After UninitializeNative clears perProcessInitialized,
        // the per-process test can report true again.
        return (HasPerProcess() && !perProcessInitialized) || (HasNative() && !nativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetStartupFlag()
    {
        return processStartupFlag;
    }

    /// <summary>
    /// With domainInitialized at 0, OnDomainUnload ignores every unload event.
    /// </summary>
    internal static void ResetDomainInitialized()
    {
        domainInitialized = 0;
    }

    internal static void ResetUnloadStarted()
    {
        unloadStarted = 0;
    }

    internal static void ResetStartupFlag()
    {
        startupFlag = false;
    }

    /// <summary>
    /// Progress has only the NotInitialized member, so each Reset*Progress method sets its field
    /// back to the only named value.
    /// </summary>
    internal static void ResetDomainProgress()
    {
        domainProgress = d.Progress.NotInitialized;
    }

    internal static void ResetNativeProgress()
    {
        nativeProgress = d.Progress.NotInitialized;
    }

    internal static void ResetVtableProgress()
    {
        vtableProgress = d.Progress.NotInitialized;
    }

    internal static void ResetProcessProgress()
    {
        processProgress = d.Progress.NotInitialized;
    }

    [SecuritySafeCritical]
    internal unsafe static void InitializeDefaultDomain(d.LanguageSupport* support)
    {
        // The message is stored before the work runs, so a failure reported through
        // GetHandleMessage, as Initialize's catch does, names this stage.
        SetHandleMessage((gcroot*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomainCore();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void RegisterUnloadEvents(d.LanguageSupport* support)
    {
        // Uses the same message staging as InitializeDefaultDomain, here for the step that
        // registers OnDomainUnload.
        SetHandleMessage((gcroot*)support, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUnloadHandler(OnDomainUnload);
    }

    [SecurityCritical]
    internal static void RunAppExitCallbacks()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Exit callbacks run before _cexit. The native startup state is reset, together with
    /// nativeStartedByModule, only when nativeStartedByModule was set.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int UninitializeNative(void* cookie)
    {
        _exit_callback();
        perProcessInitialized = false;
        if (nativeStartedByModule)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            nativeStartedByModule = false;
        }
        // nativeInitialized is cleared whether or not this module started native code, and the
        // method always returns 0.
        nativeInitialized = false;
        return 0;
    }

    /// <summary>
    /// Only the first caller after domainInitialized is set gets through, until ResetUnloadStarted
    /// clears the flag. App-exit callbacks run before UninitializeDefaultDomain, and
    /// UninitializeDefaultDomain runs only when domainCount drops to zero.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    [SecurityCritical]
    internal static void OnDomainUnload(object sender, EventArgs e)
    {
        // Interlocked.Exchange sets 1 and returns the old value in one step, so two racing unload
        // events cannot both pass.
        if (domainInitialized != 0 && Interlocked.Exchange(ref unloadStarted, 1) == 0)
        {
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            RunAppExitCallbacks();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Undoes the domainCount increment made by Initialize. Any failure here is rethrown as a
    /// nested module-load exception that still carries the original exception.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void Cleanup(d.LanguageSupport* support, System.Exception innerException)
    {
        try
        {
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            RunAppExitCallbacks();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception ex)
        {
            ThrowNestedModuleLoadException(innerException, ex);
        }
        catch
        {
            // The untyped catch handles thrown objects that are not System.Exception, so null is
            // passed as the nested exception.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the message handle inside support. This must come before any SetHandleMessage or
    /// GetHandleMessage call, and DestroyLanguageSupport frees it.
    /// </summary>
    [SecurityCritical]
    internal unsafe static d.LanguageSupport* CreateLanguageSupport(d.LanguageSupport* support)
    {
        AllocateHandle((gcroot*)support);
        return support;
    }

    [SecurityCritical]
    internal unsafe static void DestroyLanguageSupport(d.LanguageSupport* support)
    {
        FreeHandle((gcroot*)support);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void Initialize(d.LanguageSupport* support)
    {
        // created records whether domainCount was incremented, so the catch blocks undo it through
        // Cleanup only when it happened.
        bool created = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetHandleMessage((gcroot*)support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The increment and the flag sit in a finally inside a constrained region. This way a
            // thread abort cannot land between them and leave domainCount raised while created is
            // still false.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref domainCount);
                created = true;
            }

            // Later stages may overwrite the message stored above, so the catch blocks report
            // whichever text was written last.
            InitializeCore(support);
        }
        catch (Exception ex)
        {
            if (created)
            {
                Cleanup(support, ex);
            }

            // If Cleanup itself fails, it throws the nested exception and this line is not
            // reached. Otherwise the stage message and ex are thrown together as a
            // ModuleLoadException.
            ThrowModuleLoadException(GetHandleMessage((gcroot*)support), ex);
        }
        catch
        {
            if (created)
            {
                Cleanup(support, null);
            }

            ThrowModuleLoadException(GetHandleMessage((gcroot*)support), null);
        }
    }

    [SecuritySafeCritical]
    internal unsafe static string GetHandleMessage(gcroot* handle)
    {
        // The handle's first eight bytes hold the IntPtr of a GCHandle made by AllocateHandle.
        // After FreeHandle zeroes them no valid handle remains, so reads must happen before that.
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        return (string)gCHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static gcroot* SetHandleMessage(gcroot* handle, string message)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        // Replacing Target keeps the same handle, so the stored IntPtr does not change and the
        // returned pointer can be chained.
        gCHandle.Target = message;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeHandle(gcroot* handle)
    {
        IntPtr value = new IntPtr(*(long*)handle);
        GCHandle gCHandle = (GCHandle)value;
        // Zeroing the slot after Free leaves an empty value behind instead of the freed handle's
        // number.
        gCHandle.Free();
        *(long*)handle = 0L;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static gcroot* AllocateHandle(gcroot* handle)
    {
        // The handle starts with a null target; SetHandleMessage fills it in later.
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = (long)intPtr;
        return handle;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal unsafe static void __ehvec_dtor(void* ptr, ulong size, int count, delegate*<void*, void> destructor)
    {
        // Widens the int count to ulong and forwards to the overload that takes a ulong count.
        __ehvec_dtor(ptr, size, (ulong)count, destructor);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ValueType GetLockHandle()
    {
        // Returns the GCHandle rebuilt from lockHandle, boxed, or null when no handle is stored.
        if (lockHandle != null)
        {
            IntPtr intPtr = new IntPtr(lockHandle);
            return (ValueType)GCHandle.FromIntPtr(intPtr);
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void SetLockObject(object value)
    {
        // lockHandle is cleared first, so StoreLockHandle starts from an empty slot.
        lockHandle = null;
        StoreLockHandle(value);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasLockObject()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// The first reference creates the lock object and restarts the count. Each call must be paired
    /// with RemoveLockReference, and the count reaching zero calls FreeLockHandle.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AddLockReference()
    {
        if (!HasLockObject())
        {
            SetLockObject(new object());
            lockCount = 0;
        }
        lockCount++;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void RemoveLockReference()
    {
        // The count is tested for exactly zero, so only the call that brings it from 1 to 0 frees
        // the lock handle.
        lockCount--;
        if (lockCount == 0)
        {
            FreeLockHandle();
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterLock()
    {
        // Monitor.Enter rejects a null object with ArgumentNullException; TryEnterLock checks
        // HasLockObject before calling here.
        Monitor.Enter(GetLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        // Returns whether the lock was entered; with no lock object it does nothing and returns
        // false.
        bool result = false;
        if (HasLockObject())
        {
            EnterLock();
            result = true;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        bool result = false;
        if (HasLockObject())
        {
            ExitLock();
            result = true;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcquireLock()
    {
        // AddLockReference creates the lock object when none exists, so the result is false only
        // if that creation left no object in place. Either way the count was raised, and
        // ReleaseLock undoes it.
        AddLockReference();
        return HasLockObject();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLock()
    {
        RemoveLockReference();
    }

    /// <summary>
    /// 256 bytes hold 32 eight-byte function pointers, matching the capacity of 32 stored in
    /// __exit_list_size. Begin and end start equal and are stored encoded. Returns 0 when
    /// AcquireLock reports no lock object.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_m()
    {
        int initialized = 0;
        if (AcquireLock())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            __onexitbegin_m = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32uL;
            initialized = 1;
        }
        return initialized;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_app_domain()
    {
        // Unlike _initatexit_m, this returns 1 even when AcquireLock reports no lock object and
        // nothing was allocated.
        if (AcquireLock())
        {
            // The 256 bytes hold 32 eight-byte entries, matching the capacity set below. Both ends
            // start equal, so the list begins empty.
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // typeof(d.ThisModule) anchors the lookup in the module that defines that class.
        return typeof(d.ThisModule).Module.ModuleHandle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle = GetThisModuleHandle();
        // The pointer value is truncated to int and resolved as a metadata token of this module.
        // The entry address of the method it names is returned as a function pointer.
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}

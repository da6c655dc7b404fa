/*
 * Starts the process: Main sets up a context whose first int holds a GCHandle to a status message,
 * runs Initialize, frees the handle, then runs main, which shows the Launcher form. Initialize
 * counts this appdomain in bj and runs cq, which resets the state fields, does native and
 * per-process set-up when needed, and creates the process and appdomain exit lists. If a step
 * throws, the exception carries the message of the last stage reached. At unload or process exit,
 * DomainUnload runs the appdomain list; when bj drops to zero, CleanupOnExit runs the process list
 * and, if this module owns it, the C runtime's shutdown. Both exit lists share one
 * reference-counted lock handle.
 */
using System;
using System.Diagnostics;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using System.Threading;
using System.Windows.Forms;
using b;

internal partial class Module1
{
    [FixedAddressValueType]
    internal static int domainUnloaded;

    [FixedAddressValueType]
    internal static Progress.State vtablesState;

    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    [FixedAddressValueType]
    internal static Progress.State nativeState;

    [FixedAddressValueType]
    internal static int moduleInitialized;

    [FixedAddressValueType]
    internal static Progress.State perProcessState;

    [FixedAddressValueType]
    internal static Progress.State perAppDomainState;

    [FixedAddressValueType]
    internal unsafe static uint __exit_list_size_app_domain;
    [FixedAddressValueType]
    internal unsafe static void** __onexitbegin_app_domain;
    [FixedAddressValueType]
    internal unsafe static void** __onexitend_app_domain;

    /// <summary>
    /// lockHandle is a GCHandle to a plain object, held as a pointer. lockCount counts the exit
    /// lists that use it.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* lockHandle;

    [FixedAddressValueType]
    internal static int lockCount;

    /// <summary>
    /// uint.MaxValue means the reason is not set; IsSafeForManagedCode tests for it.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __native_dllmain_reason = uint.MaxValue;

    [FixedAddressValueType]
    internal static uint __native_vcclrit_reason = uint.MaxValue;

    [FixedAddressValueType]
    internal static __enative_startup_state __native_startup_state;

    // bg: per-process start-up done. bi: native start-up done. bm: this module did the native
    // start-up and so owns the C runtime's shutdown. bj: the count of initialized appdomains.
    [FixedAddressValueType]
    internal static bool bg;

    [FixedAddressValueType]
    internal static bool bi;

    [FixedAddressValueType]
    internal static bool bm;

    [FixedAddressValueType]
    internal static int bj;

    // The process exit list: begin, end (both encoded) and size.
    [FixedAddressValueType]
    internal unsafe static void** br;
    [FixedAddressValueType]
    internal unsafe static void** bs;
    [FixedAddressValueType]
    internal static uint bq;

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [STAThread]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern uint _mainCRTStartup();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern D3D11AppStereo* dn(D3D11AppStereo* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void dp(D3D11AppStereo* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern D3D10App3DVision* dq(D3D10App3DVision* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void dr(D3D10App3DVision* p0);

    [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern HINSTANCE__* GetModuleHandleA(sbyte* p0);

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int stricmp(sbyte* p0, sbyte* p1);

    [DllImport("Dravorix", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void ds(Dravorix.App* p0);

    [DllImport("Dravorix", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern Dravorix.Engine* dt(int p0, Dravorix.App* p1, int p2, sbyte** p3, sbyte* p4, sbyte* p5);

    /// <summary>
    /// Launcher calls this five-parameter overload of dt.
    /// </summary>
    [DllImport("Dravorix", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern Dravorix.Engine* dt(int p0, int p1, sbyte** p2, sbyte* p3, sbyte* p4);

    [DllImport("Dravorix", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void du();

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void delete(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern D3D11App3DVision* dv(D3D11App3DVision* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void dw(D3D11App3DVision* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern D3D9App3DVision* dx(D3D9App3DVision* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void dy(D3D9App3DVision* p0);

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* memset(void* p0, int p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern D3D10AppStereo* dz(D3D10AppStereo* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void ea(D3D10AppStereo* p0);

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern sbyte* strchr(sbyte* p0, int p1);

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern uint strlen(sbyte* p0);

    [DllImport("user32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int GetSystemMetrics(int p0);

    [DllImport("user32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* LoadImageA(HINSTANCE__* p0, sbyte* p1, uint p2, int p3, int p4, uint p5);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern D3D9AppStereo* eb(D3D9AppStereo* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void ec(D3D9AppStereo* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* _getFiberPtrId();

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint p0);

    // The module failed to load: raises message around the inner exception.
    public static void ed(string p0, Exception p1)
    {
        throw new Exception(p0, p1);
    }

    /// <summary>
    /// Same as the two-argument form, with no inner exception.
    /// </summary>
    public static void ed(string p0)
    {
        ed(p0, null);
    }

    // Raises one exception that keeps both, either of which may be null.
    public static void ef(Exception p0, Exception p1)
    {
        // For ef(x, null) the AggregateException holds only x.
        throw new AggregateException(Array.FindAll(new[] { p0, p1 }, ex => ex != null));
    }

    /// <summary>
    /// The same handler gets both events, so DomainUnload can be called twice; its domainUnloaded
    /// guard makes the second call return at once.
    /// </summary>
    public static void eg(EventHandler p0)
    {
        AppDomain.CurrentDomain.DomainUnload += p0;
        AppDomain.CurrentDomain.ProcessExit += p0;
    }

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ee();

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void terminate();

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* _encode_pointer(void* p0);

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* _decode_pointer(void* p0);

    [DllImport("msvcr90", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* _encoded_null();

    [STAThread]
    internal static int main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(defaultValue: false);
        // Any exception from the Launcher constructor or its message loop ends in a message box.
        // main returns 0 in every case.
        try
        {
            Application.Run(new Launcher());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        // False only when vcclrit reason is unset and dllmain reason has been set to 0 or 1.
        return (__native_dllmain_reason == uint.MaxValue) || (__native_vcclrit_reason != uint.MaxValue) || (__native_dllmain_reason != 1 && __native_dllmain_reason != 0);
    }

    internal unsafe static int DoNothing(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe static bool NeedsNativeInitialization()
    {
        // On a first start br is null, bg is false and the native state is uninitialized, so this
        // is true.
        return (bz() && !bg) || (ca() && !bi && __native_startup_state == __enative_startup_state.__uninitialized);
    }

    /// <summary>
    /// The Reset methods put each flag back to its start value, so cq always begins from a known
    /// state.
    /// </summary>
    private static void ResetModuleInitialized()
    {
        moduleInitialized = 0;
    }

    private static void ResetDomainUnloaded()
    {
        domainUnloaded = 0;
    }

    private static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    private static void ResetPerProcessState()
    {
        perProcessState = Progress.State.forward;
    }

    private static void ResetNativeState()
    {
        nativeState = Progress.State.forward;
    }

    private static void ResetPerAppDomainState()
    {
        perAppDomainState = Progress.State.forward;
    }

    private static void ResetVtablesState()
    {
        vtablesState = Progress.State.forward;
    }

    private unsafe static void InitializeDefaultAppDomain(LanguageSupport* context)
    {
        SetMessage((q*)context, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        cc();
    }

    [DebuggerStepThrough]
    private unsafe static void RegisterUnloadHandler(LanguageSupport* context)
    {
        SetMessage((q*)context, "The C++ module failed to load during registration for the unload events.\n");
        eg(DomainUnload);
    }

    private static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// The process exit list runs before _cexit. The runtime is only shut down when bm shows this
    /// module did the native start-up; the state then returns to uninitialized.
    /// </summary>
    private unsafe static int CleanupOnExit(void* cookie)
    {
        _exit_callback();
        bg = false;
        if (bm)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            bm = false;
        }
        bi = false;
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    private static void DomainUnload(object source, EventArgs arguments)
    {
        // Exchange returns the old value, so only the first call after initialization gets past
        // this check.
        if (moduleInitialized == 0 || Interlocked.Exchange(ref domainUnloaded, 1) != 0)
        {
            return;
        }

        // bj is decremented before the appdomain list runs. Only the call that takes it to zero
        // also runs the process cleanup.
        bool flag = Interlocked.Decrement(ref bj) == 0;
        _app_exit_callback();
        if (flag)
        {
            ct();
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    private unsafe static void CleanupAfterFailure(LanguageSupport* context, Exception innerException)
    {
        try
        {
            bool last = Interlocked.Decrement(ref bj) == 0;
            RunAppExitCallback();
            if (last)
            {
                ct();
            }
        }
        catch (Exception ex2)
        {
            ef(innerException, ex2);
        }
        catch
        {
            ef(innerException, null);
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    private unsafe static void Initialize(LanguageSupport* context)
    {
        bool flag = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetMessage((q*)context, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The increment sits in the finally of an empty try inside a constrained region, so it
            // cannot be cut off between raising bj and setting flag. flag then tells the catch
            // whether bj must be decremented again.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref bj);
                flag = true;
            }
            cq(context);
        }
        catch (Exception ex)
        {
            if (flag)
            {
                CleanupAfterFailure(context, ex);
            }

            // GetMessage returns whatever stage message cq set last, so the error names the step
            // that failed.
            ed(GetMessage((q*)context), ex);
        }
        catch
        {
            if (flag)
            {
                CleanupAfterFailure(context, null);
            }

            ed(GetMessage((q*)context), null);
        }
    }

    private unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* context)
    {
        AllocMessageHandle((q*)context);
        return context;
    }

    private unsafe static void DestructLanguageSupport(LanguageSupport* context)
    {
        FreeMessageHandle((q*)context);
    }

    /// <summary>
    /// Stores a new GCHandle with no target, cast to int, in the first int of context. Later
    /// SetMessage calls replace its target.
    /// </summary>
    [DebuggerStepThrough]
    private unsafe static q* AllocMessageHandle(q* context)
    {
        nint num = (nint)GCHandle.Alloc(null);
        *(int*)context = (int)(void*)num;
        return context;
    }

    [DebuggerStepThrough]
    private unsafe static void FreeMessageHandle(q* context)
    {
        // FreeMessageHandle writes 0 back into the first int after freeing the handle.
        nint intPtr = new IntPtr(*(int*)context);
        GCHandle gCHandle = (GCHandle)intPtr;
        gCHandle.Free();
        *(int*)context = 0;
    }

    [DebuggerStepThrough]
    private unsafe static q* SetMessage(q* context, string message)
    {
        nint intPtr = new IntPtr(*(int*)context);
        GCHandle gCHandle = (GCHandle)intPtr;
        gCHandle.Target = message;
        return context;
    }

    private unsafe static string GetMessage(q* context)
    {
        nint intPtr = new IntPtr(*(int*)context);
        GCHandle gCHandle = (GCHandle)intPtr;
        return (string)gCHandle.Target;
    }

    /// <summary>
    /// Returns the handle boxed, or null when lockHandle is null, so IsLockInitialized can compare
    /// it with null.
    /// </summary>
    [DebuggerStepThrough]
    private unsafe static ValueType GetLockHandle()
    {
        if (lockHandle != null)
        {
            return GCHandle.FromIntPtr(new IntPtr(lockHandle));
        }
        return null;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    private static bool IsLockInitialized()
    {
        return GetLockHandle() != null;
    }

    [DebuggerStepThrough]
    private unsafe static void AddLockReference()
    {
        // The first reference makes a fresh object and handle and restarts the count at 0; every
        // call then adds one. The two exit-list set-ups give a count of 2.
        if (!IsLockInitialized())
        {
            object value = new object();
            lockHandle = null;
            de(value);
            lockCount = 0;
        }

        lockCount++;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    private static bool TryInitializeLock()
    {
        AddLockReference();
        return IsLockInitialized();
    }

    [DebuggerStepThrough]
    private static void ReleaseLockReference()
    {
        // When the last reference goes, dg frees the handle and clears lockHandle, so a later
        // AddLockReference starts over.
        lockCount--;
        if (lockCount == 0)
        {
            dg();
        }
    }

    [DebuggerStepThrough]
    private unsafe static int _initatexit_m()
    {
        // Returns 1 only if the lock exists. The 128-byte block starts empty: begin and end hold
        // the same encoded pointer, and bq records a size of 32.
        int result = 0;
        if (TryInitializeLock())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            br = (void**)_encode_pointer(intPtr.ToPointer());
            bs = br;
            bq = 32u;
            result = 1;
        }

        return result;
    }

    [DebuggerStepThrough]
    private unsafe static int _initatexit_app_domain()
    {
        // Always returns 1, but only builds the list when the lock exists; it also adds a second
        // reference to the lock.
        if (TryInitializeLock())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitend_app_domain = (__onexitbegin_app_domain = (void**)_encode_pointer(intPtr.ToPointer()));
            __exit_list_size_app_domain = 32u;
        }

        return 1;
    }

    [DebuggerStepThrough]
    private static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    private unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        // The value of methodToken is read as a metadata token of this module, and the native
        // entry point of the method it names is returned.
        return (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
    }

    /// <summary>
    /// Entry point: runs the C++ module's start-up, then main.
    /// </summary>
    [STAThread]
    private unsafe static int Main()
    {
        LanguageSupport context;
        // The context lives on Main's stack. DestructLanguageSupport runs in the finally, after
        // Initialize has already read the message into any exception it throws.
        ConstructLanguageSupport(&context);
        try
        {
            Initialize(&context);
        }
        finally
        {
            DestructLanguageSupport(&context);
        }

        // main runs only if Initialize did not throw.
        return main();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private unsafe static bool bz()
    {
        // Per-process start-up is pending while there is no process exit list.
        return br == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private static bool ca()
    {
        // True until native start-up has been marked initialized.
        return __native_startup_state != __enative_startup_state.__initialized;
    }

    private unsafe static void cc()
    {
        // This program has only the default appdomain, so the callback runs in it directly.
        DoNothing(null);
    }

    [DebuggerStepThrough]
    private unsafe static void cq(LanguageSupport* context)
    {
        // Each SetMessage names the next stage, so a failure reports the last one entered.
        SetMessage((q*)context, "The C++ module failed to load while running the appdomain initializers.\n");
        ResetModuleInitialized();
        ResetDomainUnloaded();
        ResetIsDefaultDomain();
        ResetPerProcessState();
        ResetNativeState();
        ResetPerAppDomainState();
        ResetVtablesState();
        SetMessage((q*)context, "The C++ module failed to load while checking for the default appdomain.\n");
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (isDefaultDomain)
        {
            InitializeDefaultAppDomain(context);
        }

        if (NeedsNativeInitialization())
        {
            SetMessage((q*)context, "The C++ module failed to load during native initialization.\n");
            // The state and flags are set before _initatexit_m runs, so bm marks this module as
            // owner of the runtime shutdown even if that call fails.
            __native_startup_state = __enative_startup_state.__initialized;
            bi = true;
            bm = true;
            SetMessage((q*)context, "The C++ module failed to load during process initialization.\n");
            _initatexit_m();
            bg = true;
        }

        SetMessage((q*)context, "The C++ module failed to load during appdomain initialization.\n");
        _initatexit_app_domain();
        RegisterUnloadHandler(context);
        // Set last, so DomainUnload does nothing for an appdomain whose set-up did not finish.
        moduleInitialized = 1;
    }

    private unsafe static void ct()
    {
        CleanupOnExit(null);
    }

    // Calls the entries of an exit list, last first, then frees the list.
    private unsafe static void RunExitList(void** begin, void** end)
    {
        void** first = (void**)_decode_pointer(begin);
        // Begin and end are stored encoded, but the entries are called as raw function pointers.
        // For entries A, B, C the calls go C, B, A. An empty list, with end equal to begin, only
        // frees the block.
        for (void** p = (void**)_decode_pointer(end); p > first;)
        {
            p--;
            ((delegate*<void>)*p)();
        }

        Marshal.FreeHGlobal(new IntPtr(first));
    }

    private unsafe static void _app_exit_callback()
    {
        // After the list runs, begin, end and size are cleared, so a second call does nothing and
        // releases no second lock reference.
        if (__onexitbegin_app_domain != null)
        {
            RunExitList(__onexitbegin_app_domain, __onexitend_app_domain);
            __onexitbegin_app_domain = (__onexitend_app_domain = null);
            __exit_list_size_app_domain = 0u;
            ReleaseLockReference();
        }
    }

    private unsafe static void _exit_callback()
    {
        // Same as _app_exit_callback, but for the process list held in br, bs and bq.
        if (br != null)
        {
            RunExitList(br, bs);
            br = (bs = null);
            bq = 0u;
            ReleaseLockReference();
        }
    }

    [DebuggerStepThrough]
    private unsafe static void de(object value)
    {
        // A normal GCHandle keeps value alive until dg frees it.
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    [DebuggerStepThrough]
    private unsafe static void dg()
    {
        GCHandle.FromIntPtr(new IntPtr(lockHandle)).Free();
        lockHandle = null;
    }
}

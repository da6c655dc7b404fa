/*
 * Drives Module1's static startup and unload code directly. Get and Set read and write static
 * fields by name, and Call invokes static methods by name. The helper Initialize repeats Main's
 * sequence: it builds a LanguageSupport context, runs Initialize in it, then tears the context
 * down. Module1's state is static and shared by all tests, so a test that changes fields restores
 * them in finally.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Xunit;

// Mono 6.8 crashes when reflection reads a pointer field that is set, so pointers are seen through
// Module1's own checks (bz, IsLockInitialized) and the list sizes.
public class ModuleTests
{
    private const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    private static object Get(string name)
    {
        return typeof(Module1).GetField(name, Static).GetValue(null);
    }

    private static void Set(string name, object value)
    {
        typeof(Module1).GetField(name, Static).SetValue(null, value);
    }

    private static void SetLockHandle(IntPtr value)
    {
        // The method is owned by Module1 and skips visibility checks, so it can store straight
        // into the private lockHandle field without going through reflection's SetValue.
        var setter = new DynamicMethod("SetLockHandle", null, new[] { typeof(IntPtr) }, typeof(Module1), true);
        ILGenerator il = setter.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Stsfld, typeof(Module1).GetField("lockHandle", Static));
        il.Emit(OpCodes.Ret);
        ((Action<IntPtr>)setter.CreateDelegate(typeof(Action<IntPtr>)))(value);
    }

    private static object Call(string name, params object[] arguments)
    {
        try
        {
            return typeof(Module1).GetMethod(name, Static).Invoke(null, arguments);
        }
        catch (TargetInvocationException e)
        {
            // The inner exception is rethrown so tests see the type the method threw rather than
            // TargetInvocationException.
            throw e.InnerException;
        }
    }

    // Main's own sequence: a LanguageSupport context around Initialize.
    private static void Initialize()
    {
        // The 4 bytes match the declared size of LanguageSupport.
        IntPtr context = Marshal.AllocHGlobal(4);
        Call("ConstructLanguageSupport", context);
        try
        {
            Call("Initialize", context);
        }
        finally
        {
            // The destructor runs even when Initialize throws, and only then is the memory freed.
            Call("DestructLanguageSupport", context);
            Marshal.FreeHGlobal(context);
        }
    }

    [Fact]
    public void Initialize_then_unload_makes_and_frees_everything_once()
    {
        Initialize();
        Assert.Equal(1, Get("moduleInitialized"));
        Assert.Equal(1, Get("bj"));
        // After a start-up, lockCount is 2, bz reports false, both exit lists have size 32, and
        // the flags bg, bi and bm are set.
        Assert.Equal(2, Get("lockCount"));
        Assert.False((bool)Call("bz"));
        Assert.Equal(32u, Get("bq"));
        Assert.Equal(32u, Get("__exit_list_size_app_domain"));
        Assert.True((bool)Get("bg") && (bool)Get("bi") && (bool)Get("bm"));

        // A domain unload undoes all of it: the counters go to 0, the lock is no longer
        // initialized, bz turns true, and every flag clears.
        Call("DomainUnload", null, EventArgs.Empty);
        Assert.Equal(0, Get("bj"));
        Assert.Equal(0, Get("lockCount"));
        Assert.False((bool)Call("IsLockInitialized"));
        Assert.True((bool)Call("bz"));
        Assert.Equal(0u, Get("__exit_list_size_app_domain"));
        Assert.False((bool)Get("bg") || (bool)Get("bi") || (bool)Get("bm"));

        // A second unload leaves the counters at 0, so unloading can be repeated safely.
        Call("DomainUnload", null, EventArgs.Empty);
        Assert.Equal(0, Get("bj"));
        Assert.Equal(0, Get("lockCount"));
    }

    private static void AllocateHandle()
    {
        // This runs inside the other domain through DoCallBack and passes the handle back as an
        // IntPtr in domain data.
        AppDomain.CurrentDomain.SetData("handle", GCHandle.ToIntPtr(GCHandle.Alloc(new object())));
    }

    [Fact]
    public void A_failing_phase_cleans_up_and_reports_its_message()
    {
        // A GCHandle of another appdomain is not a valid lock handle in this one.
        AppDomain other = AppDomain.CreateDomain("other", null, new AppDomainSetup { ApplicationBase = LauncherTests.Output });
        other.DoCallBack(AllocateHandle);
        SetLockHandle((IntPtr)other.GetData("handle"));
        try
        {
            Exception failure = Assert.ThrowsAny<Exception>(Initialize);
            // The failure is wrapped in a fixed message with the ArgumentException inside it, and
            // bj, bg and bm show that the partial start-up was undone.
            Assert.Equal("The C++ module failed to load during process initialization.\n", failure.Message);
            Assert.IsType<ArgumentException>(failure.InnerException);
            Assert.Equal(0, Get("bj"));
            Assert.False((bool)Get("bg") || (bool)Get("bm"));
        }
        finally
        {
            // lockHandle and lockCount are cleared so later tests start from an unlocked module.
            SetLockHandle(IntPtr.Zero);
            Set("lockCount", 0);
            AppDomain.Unload(other);
        }
    }

    [Fact]
    public void Native_initialization_is_needed_only_while_a_start_up_is_pending()
    {
        try
        {
            // With default state it answers true, and setting bg alone still gives true. It
            // answers false while the state is __initializing, and false again once bi is set,
            // even with the state back at __uninitialized.
            Assert.True((bool)Call("NeedsNativeInitialization"));
            Set("bg", true);
            Assert.True((bool)Call("NeedsNativeInitialization"));
            Set("__native_startup_state", b.__enative_startup_state.__initializing);
            Assert.False((bool)Call("NeedsNativeInitialization"));
            Set("__native_startup_state", b.__enative_startup_state.__uninitialized);
            Set("bi", true);
            Assert.False((bool)Call("NeedsNativeInitialization"));
        }
        finally
        {
            // These flags are shared static state, so they are cleared for the other tests.
            Set("bg", false);
            Set("bi", false);
        }
    }
}

using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

internal partial class Module1 {
    internal enum __enative_startup_state {
        __uninitialized,
        __initializing,
        __initialized
    }

    [FixedAddressValueType()]
    internal static int loadCount;

    [FixedAddressValueType()]
    internal static bool rawDllMainAttached;

    [FixedAddressValueType()]
    internal static bool postDllMainAttached;

    [FixedAddressValueType()]
    internal static bool cexitPending;

    [FixedAddressValueType()]
    internal static uint __exit_list_size;

    [FixedAddressValueType()]
    internal static unsafe void* __onexitbegin_m;

    [FixedAddressValueType()]
    internal static unsafe void* __onexitend_m;

    [FixedAddressValueType()]
    internal static uint __native_dllmain_reason = uint.MaxValue;

    [FixedAddressValueType()]
    internal static uint __native_vcclrit_reason = uint.MaxValue;

    [FixedAddressValueType()]
    internal static __enative_startup_state __native_startup_state;

    [FixedAddressValueType()]
    internal static PostDllMain postDllMain;

/// <summary>
/// The module loads on its first use. The native handle carries the failure message of each load
/// stage and is freed whether the load succeeds or throws.
/// </summary>
[DebuggerStepThrough()]
static unsafe Module1() {
    LanguageSupport languageSupport;
    AllocateNativeHandle(&languageSupport);
    try {
        LoadNativeModule(&languageSupport);
    } finally {
        FreeNativeHandle(&languageSupport);
    }
}

/// <summary>
/// Runs the field initialisers, sets up the process part once, then the app-domain exit list and
/// the unload events.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static void InitializeModule(LanguageSupport* p) {
    ResetAppExitRegistered();
    ResetExitCallbackInvoked();
    ResetStartupFlag();
    ResetProgressStateC();
    ResetProgressStateB();
    ResetProgressStateD();
    ResetProgressStateA();
    startupFlag = AppDomain.CurrentDomain.IsDefaultAppDomain();
    if (NeedsProcessInitialization()) {
        InitializeDefaultAppDomain(p);
    }
    _initatexit_app_domain();
    appExitRegistered = 1;
    RegisterUnloadEvents(p);
}

/// <summary>
/// The process part: the exit list with the raw DLL attach, then the MFC attach, whose detach is
/// registered on that list. Each part runs once until RunNativeExitCallback clears its flag.
/// </summary>
internal unsafe static void InitializeProcess() {
    if (HasRawDllMain() && !rawDllMainAttached) {
        _initatexit_m();
        RegisterRawExitCallback();
        rawDllMainAttached = true;
    }
    if (HasPostDllMain() && !postDllMainAttached && __native_startup_state == __enative_startup_state.__uninitialized) {
        __native_startup_state = __enative_startup_state.__initializing;
        fixed (PostDllMain* block = &postDllMain) {
            InitializePostDllMain(block);
        }
        _atexit_m(&UninitializePostDllMainAtExit);
        __native_startup_state = __enative_startup_state.__initialized;
        postDllMainAttached = true;
        cexitPending = true;
    }
}

internal unsafe static void UninitializePostDllMainAtExit() {
    fixed (PostDllMain* block = &postDllMain) {
        UninitializePostDllMain(block);
    }
}

internal static bool HasRawDllMain() {
    return true;
}

internal static bool HasPostDllMain() {
    return true;
}

internal unsafe static void UninitializeProcess() {
    RunNativeExitCallback(null);
}

[DebuggerStepThrough()]
internal static object GetLockObject() {
    ValueType value = GetLockHandle();
    if (value != null) {
        return ((GCHandle)value).Target;
    }
    return null;
}

[DebuggerStepThrough()]
internal unsafe static void SetLockObject(object o) {
    lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(o)).ToPointer();
}

[DebuggerStepThrough()]
internal unsafe static void FreeLockHandle() {
    GCHandle.FromIntPtr(new IntPtr(lockHandle)).Free();
    lockHandle = null;
}

/// <summary>
/// Appends f, encoded, at the end of the process exit list, doubling the block when it is full.
/// Returns 0 on success and -1 when there is no lock to guard the list.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static int _atexit_m(delegate*<void> f) {
    int _ret = -1;
    if (TryEnterLock()) {
        try {
            IntPtr* begin = (IntPtr*)_decode_pointer(__onexitbegin_m);
            IntPtr* end = (IntPtr*)_decode_pointer(__onexitend_m);
            if (end - begin == __exit_list_size) {
                begin = (IntPtr*)Marshal.ReAllocHGlobal((IntPtr)begin, (IntPtr)(2 * __exit_list_size * IntPtr.Size)).ToPointer();
                end = begin + __exit_list_size;
                __exit_list_size *= 2;
                __onexitbegin_m = _encode_pointer(begin);
            }
            *end = (IntPtr)_encode_pointer((void*)f);
            __onexitend_m = _encode_pointer(end + 1);
            _ret = 0;
        } finally {
            TryExitLock();
        }
    }
    return _ret;
}

internal unsafe static void _exit_callback() {
    RunExitList(ref __onexitbegin_m, ref __onexitend_m);
}

internal unsafe static void _app_exit_callback() {
    RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
}

/// <summary>
/// Calls the entries of an exit list from last to first, then frees the block and releases the
/// lock depth that its _initatexit call took. A list that was never set up is left alone.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static void RunExitList(ref void* onexitbegin, ref void* onexitend) {
    if (onexitbegin != null) {
        IntPtr* begin = (IntPtr*)_decode_pointer(onexitbegin);
        IntPtr* end = (IntPtr*)_decode_pointer(onexitend);
        while (--end >= begin) {
            ((delegate*<void>)_decode_pointer((void*)*end))();
        }
        Marshal.FreeHGlobal((IntPtr)begin);
        onexitbegin = null;
        onexitend = null;
        DecrementLockDepth();
    }
}
}

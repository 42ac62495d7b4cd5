/*
 * Connects the managed runtime to a native module and to native compiler, management and XML
 * wrapper objects. Load and unload run through a shared loadCount: LoadNativeModule takes a
 * reference, and ReleaseLoadReference and OnAppDomainUnload drop it, calling UninitializeProcess
 * when it reaches zero. Failure messages are kept in the target of a GCHandle whose pointer value
 * sits in native memory, so a native struct can carry a managed string. A lazily created lock
 * object with a depth counter guards the creation of the exit-callback lists, which live in
 * unmanaged memory as encoded pointers. The remaining accessors read and write fields at fixed
 * byte offsets in native structs, turning the 32-bit handle values stored there back into
 * GCHandles to reach CSCompilerManager and CLZManagementHelper objects.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using ATL;
using CrtImplementationDetails;
using CSharpCompiler;
using std;

internal partial class Module1 {
    /// <summary>
    /// Set to 1 by the first OnAppDomainUnload that passes its guard, through Interlocked.Exchange,
    /// so the exit callback there runs at most once even though the handler is subscribed to two
    /// events.
    /// </summary>
    [FixedAddressValueType()]
    internal static int exitCallbackInvoked;

    /// <summary>
    /// FixedAddressValueType keeps this static at one address for the life of the domain, so native
    /// code can keep a pointer to it; the same holds for every field below.
    /// </summary>
    [FixedAddressValueType()]
    internal static Progress.State progressStateA;

    [FixedAddressValueType()]
    internal static bool startupFlag;

    [FixedAddressValueType()]
    internal static Progress.State progressStateB;

    /// <summary>
    /// OnAppDomainUnload does nothing unless this is nonzero; ResetAppExitRegistered sets it back
    /// to 0.
    /// </summary>
    [FixedAddressValueType()]
    internal static int appExitRegistered;

    [FixedAddressValueType()]
    internal static Progress.State progressStateC;

    [FixedAddressValueType()]
    internal static Progress.State progressStateD;

    /// <summary>
    /// Set to 32 by _initatexit_app_domain, matching the number of pointer-sized slots it
    /// allocates.
    /// </summary>
    [FixedAddressValueType()]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Holds an encoded pointer from _encode_pointer, so it must go through _decode_pointer before
    /// it is dereferenced; begin equal to end means the list is empty.
    /// </summary>
    [FixedAddressValueType()]
    internal static unsafe void* __onexitbegin_app_domain;

    [FixedAddressValueType()]
    internal static unsafe void* __onexitend_app_domain;

    /// <summary>
    /// Null until a lock handle is stored; EnsureLockObject clears it before it creates a new lock
    /// object.
    /// </summary>
    [FixedAddressValueType()]
    internal static unsafe void* lockHandle;

    /// <summary>
    /// Counts EnsureLockObject calls not yet matched by DecrementLockDepth; FreeLockHandle runs
    /// when it falls back to zero.
    /// </summary>
    [FixedAddressValueType()]
    internal static int lockDepth;

   /// <summary>
   /// The imports below use PreserveSig where the native return value is passed back unchanged
   /// instead of being turned into an exception.
   /// </summary>
   [DllImport("InternalDllMain", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
   [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe int InternalDllMain(HINSTANCE__* p0, uint p1, void* p2);

   [DllImport("AfxIsModuleDll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern int AfxIsModuleDll();

   [DllImport("AfxGetInstanceHandleHelper", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe HINSTANCE__* AfxGetInstanceHandleHelper();

   [DllImport("RawDllMain", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
   [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe int RawDllMain(HINSTANCE__* p0, uint p1, void* p2);

   [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void* _getFiberPtrId();

   [DllImport("_amsg_exit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern void _amsg_exit(int p0);

   [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern void __security_init_cookie();

   [DllImport("Sleep", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern void Sleep(uint p0);

   /// <summary>
   /// Always throws: the message and cause are wrapped in a TypeLoadException, so any code after a
   /// call to this method is unreachable.
   /// </summary>
   [SuppressUnmanagedCodeSecurity()]
   public static void ReportStartupError(string p0, Exception p1) {
      throw new TypeLoadException(p0, p1);
   }

   [DllImport("?PostLanguageLoad@LanguageInformation@@$$FYMXXZ", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern void ReportStartupMessage(string p0);

   [DllImport("?PostLanguageLoad@LanguageInformation@@$$FYMXXZ", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern void ShutdownNativeLibrary();

   /// <summary>
   /// Always throws an AggregateException built from the two exceptions, so the first error and the
   /// one raised while cleaning up after it are reported together.
   /// </summary>
   [SuppressUnmanagedCodeSecurity()]
   public static void ReportNestedException(Exception p0, Exception p1) {
      throw new AggregateException(p0, p1);
   }

   /// <summary>
   /// Subscribes the handler to both DomainUnload and ProcessExit, so it can run twice;
   /// OnAppDomainUnload guards against that with exitCallbackInvoked.
   /// </summary>
   [SuppressUnmanagedCodeSecurity()]
   public static void RegisterUnloadHandler(System.EventHandler p0) {
      AppDomain.CurrentDomain.DomainUnload += p0;
      AppDomain.CurrentDomain.ProcessExit += p0;
   }

   [DllImport("_cexit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern void _cexit();

   [DllImport("terminate", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern void terminate();

   /// <summary>
   /// In these thiscall imports the first LargeBlock pointer is the object the native method acts
   /// on; callers here pass only addresses, such as p + 12 in CopyCompilerSettings, and never read
   /// the block's layout.
   /// </summary>
   [DllImport("??4?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QAEAAV01@ABU?$_String_constructor_rvalue_allowed@$00@_String_constructor_concat_tag@1@@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe LargeBlock* AssignStdHandle(LargeBlock* p0, LargeBlock* p1);

   [DllImport("?_Tidy@?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@AAEXXZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void ReleaseStdHandle(LargeBlock* p0);

   [DllImport("?c_str@?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QBEPBDXZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe sbyte* GetStdHandleText(LargeBlock* p0);

   [DllImport("??2@YAPAXI@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void* AllocateMemory(uint p0);

   [DllImport("??3@YAXPAX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void delete(void* p0);

   [DllImport("??3@YAXPBX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void DeallocateRaw(void* p0);

   [DllImport("_encode_pointer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void* _encode_pointer(void* p0);

   [DllImport("_decode_pointer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void* _decode_pointer(void* p0);

   [DllImport("_encoded_null", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void* _encoded_null();

   [DllImport("__FrameUnwindFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

   [DllImport("??0?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QAE@XZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe LargeBlock* DestroyStdHandle(LargeBlock* p0);

   [DllImport("??0?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QAE@QBD@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe LargeBlock* OpenStdHandle(LargeBlock* p0, sbyte* p1);

   [DllImport("??0?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QAE@ABU?$_String_constructor_rvalue_allowed@$00@_String_constructor_concat_tag@1@@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe LargeBlock* ConcatStdHandle(LargeBlock* p0, LargeBlock* p1);

   /// <summary>
   /// The ATL string imports take SmallBlock or AtlStringData pointers the same way, with the
   /// object acted on first; CopyCompilerSettings uses AssignAtlString on the field at offset 48.
   /// </summary>
   [DllImport("?Release@CCriticalAtlStringMgr@ATL@@SKPBDXZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe sbyte* GetAtlStringText(AtlStringData* p0);

   [DllImport("??4CString@ATL@@QAEABV01@PBD@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe SmallBlock* CopyAtlString(SmallBlock* p0);

   [DllImport("??4CString@ATL@@QAEABV01@ABV01@@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe SmallBlock* AssignAtlString(SmallBlock* p0, SmallBlock* p1);

   [DllImport("?Release@CThreadSafeAtlStringMgr@ATL@@SMXXZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void ReleaseAtlString(SmallBlock* p0);

   [DllImport("?GetNext@CObList@@QAEABVCObject@@AAPAU__POSITION@@@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe SmallBlock* ConcatAtlString(SmallBlock* p0, SmallBlock* p1);

   [DllImport("?Format@CString@ATL@@QAAXPBDZZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe SmallBlock* AppendAtlChars(SmallBlock* p0, char* p1);

   [DllImport("??0CString@ATL@@QAE@ABV01@@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe AtlStringData* InitAtlStringWithManager(AtlStringData* p0, IAtlStringMgr* p1);

   [DllImport("?GetString@CString@ATL@@ABEPBDXZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void ReleaseAtlStringData(AtlStringData* p0);

   [DllImport("CxxQueryExceptionSize", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern int __CxxQueryExceptionSize();

   [DllImport("CxxDetectRethrow", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe int __CxxDetectRethrow(void* p0);

   [DllImport("?AfxThrowInvalidArgException@@YGXXZ", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern void AfxThrowInvalidArgException();

   [DllImport("?GetFileName@CmFile@@QADPBDPAUHINSTANCE__@@@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe SmallBlock* CmGetFileName(SmallBlock* p0, sbyte* p1);

   [DllImport("?GetPath@CmFile@@AEAADPAPAUHINSTANCE__@@HPBD@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe SmallBlock* CmGetPath(SmallBlock* p0, sbyte* p1, int p2);

   [DllImport("_CxxUnregisterExceptionObject@8", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

   [DllImport("_purecall", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern int _purecall();

   [DllImport("?GetRuntimeClass@CObject@@UBEPAUCRuntimeClass@@XZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe CRuntimeClass* GetRuntimeClass(CObject* p0);

   [DllImport("_CxxExceptionFilter@16", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

   [DllImport("?Find@CObList@@QBEPAU__POSITION@@PBVCObject@@U2@@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe __POSITION* FindObListPosition(CObList* p0, CObject* p1);

   [DllImport("_CxxRegisterExceptionObject@8", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

   [DllImport("??0CStringList@@QAE@H@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe CStringList* GetStringListAt(CStringList* p0, int p1);

   [DllImport("?Find@CStringList@@QBEPAU__POSITION@@AAPBD@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe __POSITION* FindStringListPosition(CStringList* p0, SmallBlock* p1);

   [DllImport("?AddTail@CStringList@@QAEPAU__POSITION@@AAV?$CStringT@DV?$StrTraitMFC@DV?$ChTraitsCRT@D@ATL@@@@@ATL@@@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe __POSITION* AddStringListTail(CStringList* p0, SmallBlock* p1);

   [DllImport("?RemoveHead@CStringList@@QAE?AV?$CStringT@DV?$StrTraitMFC@DV?$ChTraitsCRT@D@ATL@@@@@ATL@@XZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void RemoveAllStrings(CStringList* p0);

   [DllImport("?RemoveAll@CStringList@@QAEXXZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe void ReleaseStringList(CStringList* p0);

   [DllImport("?AfxGetStringManager@ATL@@YGPAVIAtlStringMgr@1@XZ", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
   [MethodImpl(MethodImplOptions.Unmanaged)]
   [SuppressUnmanagedCodeSecurity()]
   public static extern unsafe IAtlStringMgr* AfxGetStringManager();

   /// <summary>
   /// Fills a PostDllMain block: offset 0 holds the AfxIsModuleDll result and offset 4 holds the
   /// instance handle as a 32-bit int. UninitializePostDllMain reads both values back later.
   /// </summary>
   internal unsafe static PostDllMain* InitializePostDllMain(PostDllMain* p) {
      *(int*)p = 0;
      *(int*)p = AfxIsModuleDll();
      // The handle is fetched and stored whether or not the module check passed, so offset 4 is
      // always set when this method returns.
      HINSTANCE__* instance = AfxGetInstanceHandleHelper();
      *(int*)((IntPtr)p + 4) = (int)instance;
      // InternalDllMain is called with reason 1 only when the module check gave a nonzero result;
      // UninitializePostDllMain makes the matching reason 0 call under the same test.
      if (*(int*)p != 0) {
         InternalDllMain(instance, 1u, null);
      }
      return p;
   }

   internal unsafe static void UninitializePostDllMain(PostDllMain* p) {
      if (*(int*)p != 0) {
         // The handle comes from offset 4 rather than a fresh lookup, so the reason 0 call goes to
         // the same instance the reason 1 call used.
         InternalDllMain((HINSTANCE__*)*(int*)((IntPtr)p + 4), 0u, null);
      }
   }

   internal unsafe static PostRawDllMain* InitializePostRawDllMain(PostRawDllMain* p) {
      RawDllMain(null, 1u, null);
      return p;
   }

/// <summary>
/// Calls RawDllMain with reason 1 now and registers RawExitCallback through _atexit_m, so the
/// matching reason 0 call happens when the exit list runs.
/// </summary>
internal unsafe static void RegisterRawExitCallback() {
    RawDllMain(null, 1u, null);
    _atexit_m(&RawExitCallback);
}

internal unsafe static void RawExitCallback() {
    // The return value is discarded on purpose; nothing can be done with a failure this late in
    // exit.
    _ = RawDllMain(null, 0u, null);
}

/// <summary>
/// Returns true in each case except when the native DllMain reason is set to 1 or 0 and the managed
/// reason is still unset (uint.MaxValue). For example, a native reason of 2 with the managed reason
/// unset gives true, and a native reason of 1 gives false.
/// </summary>
internal static bool IsNativeShutdownPending() {
    bool engagedNative = __native_dllmain_reason != uint.MaxValue;
    if (!engagedNative) {
        return true;
    }
    bool engagedManaged = __native_vcclrit_reason != uint.MaxValue;
    if (engagedManaged) {
        return true;
    }
    return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
}

/// <summary>
/// Accepts a cookie in the form the exit-callback signature needs and returns 0 without using it.
/// </summary>
internal static unsafe int IgnoreCookie(void* cookie) {
    GC.KeepAlive(int.MaxValue);
    return 0;
}

/// <summary>
/// True when a raw DllMain exists but has not been attached, or when a post DllMain exists, has not
/// been attached and the native startup state is still uninitialized.
/// </summary>
internal static bool NeedsProcessInitialization() {
    return (HasRawDllMain() && !rawDllMainAttached) ||
           (HasPostDllMain() && !postDllMainAttached && __native_startup_state == __enative_startup_state.__uninitialized);
}

internal static void ResetAppExitRegistered() {
    appExitRegistered = 0;
}

internal static void ResetExitCallbackInvoked() {
    exitCallbackInvoked = 0;
}

internal static void ResetStartupFlag() {
    startupFlag = false;
}

internal static void ResetProgressStateC() {
    progressStateC = Progress.State.Ready;
}

internal static void ResetProgressStateB() {
    progressStateB = Progress.State.Ready;
}

internal static void ResetProgressStateD() {
    progressStateD = Progress.State.Ready;
}

internal static void ResetProgressStateA() {
    progressStateA = Progress.State.Ready;
}

/// <summary>
/// The message is set before InitializeProcess runs, so an exception from it is reported by
/// LoadNativeModule with this more specific text.
/// </summary>
internal unsafe static void InitializeDefaultAppDomain(LanguageSupport* p) {
    SetHandleMessage((NativeHandle*)p, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
    InitializeProcess();
}

/// <summary>
/// Like InitializeDefaultAppDomain, this replaces the handle message first, so a failure while
/// subscribing carries the registration text.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static void RegisterUnloadEvents(LanguageSupport* p) {
    SetHandleMessage((NativeHandle*)p, "The C++ module failed to load during registration for the unload events.\n");
    RegisterUnloadHandler(new EventHandler(OnAppDomainUnload));
}

internal static void RunAppExitCallback() {
    _app_exit_callback();
}

/// <summary>
/// Order matters here. The exit callbacks run first. _cexit runs and the startup state is reset to
/// uninitialized only when cexitPending is set, and cexitPending is cleared at the same point so
/// this step happens at most once.
/// </summary>
internal unsafe static int RunNativeExitCallback(void* cookie) {
    // Both attach flags are cleared after the exit callbacks, so NeedsProcessInitialization
    // reports true again on a later load.
    _exit_callback();
    rawDllMainAttached = false;
    if (cexitPending) {
        _cexit();
        __native_startup_state = __enative_startup_state.__uninitialized;
        cexitPending = false;
    }
    postDllMainAttached = false;
    return 0;
}

[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
[PrePrepareMethod()]
internal static void OnAppDomainUnload(object source, EventArgs arguments) {
    // Both conditions must hold: app exit was registered, and this is the first call to swap
    // exitCallbackInvoked from 0 to 1. A second event, such as ProcessExit after DomainUnload,
    // finds 1 and returns at once.
    if (appExitRegistered != 0 && Interlocked.Exchange(ref exitCallbackInvoked, 1) == 0) {
        // The decrement result is captured before the callback runs. UninitializeProcess therefore
        // runs only for the call that drops loadCount to zero, whatever the callback does to it.
        bool s02 = Interlocked.Decrement(ref loadCount) == 0;
        _app_exit_callback();
        if (s02) {
            UninitializeProcess();
        }
    }
}

/// <summary>
/// Undoes the reference taken by LoadNativeModule when loading fails. Any exception raised during
/// this cleanup is merged with the original one through ReportNestedException, which throws, so the
/// caller never continues past a failed cleanup.
/// </summary>
[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
[DebuggerStepThrough()]
internal unsafe static void ReleaseLoadReference(LanguageSupport* p, Exception innerException) {
    try {
        // Same pattern as OnAppDomainUnload: the result of the decrement is taken before the exit
        // callback, so only the caller that reaches zero tears the process down.
        bool s2c0 = Interlocked.Decrement(ref loadCount) == 0;
        RunAppExitCallback();
        if (s2c0) {
            UninitializeProcess();
        }
    } catch (Exception s2c1) {
        ReportNestedException(innerException, s2c1);
    } catch {
        // This catch-all handles thrown objects that are not Exception; there is no cleanup
        // exception to pass, so null goes in its place.
        ReportNestedException(innerException, null);
    }
}

/// <summary>
/// Sets the failure message first so that any error raised by InitializeModule is reported with it.
/// The increment of loadCount sits in an empty try with a finally so it cannot be interrupted by a
/// thread abort. sup0c0 records that the increment happened, and only then is the count released.
/// </summary>
[DebuggerStepThrough()]
[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
internal unsafe static void LoadNativeModule(LanguageSupport* p) {
    var sup0c0 = false;
    RuntimeHelpers.PrepareConstrainedRegions();
    try {
        SetHandleMessage((NativeHandle*)p, "The C++ module failed to load.\n");
        RuntimeHelpers.PrepareConstrainedRegions();
        try {
        } finally {
            Interlocked.Increment(ref loadCount);
            sup0c0 = true;
        }
        // Any failure from here on happens after the increment, so sup0c0 is true in the catch
        // blocks below and the reference is released before the error is reported.
        InitializeModule(p);
    } catch (Exception s2c3) {
        // If the failure came before the finally ran, sup0c0 is still false and loadCount was
        // never raised, so no decrement is due.
        if (sup0c0) {
            ReleaseLoadReference(p, s2c3);
        }
        // The message is read back from the handle, so the text reported is whichever step last
        // called SetHandleMessage, for example the default-appdomain or unload-registration text.
        ReportStartupError(GetHandleMessage((NativeHandle*)p), s2c3);
    } catch {
        if (sup0c0) {
            ReleaseLoadReference(p, null);
        }
        ReportStartupError(GetHandleMessage((NativeHandle*)p), null);
    }
}

/// <summary>
/// Must run before SetHandleMessage or GetHandleMessage on the same block, because both rebuild the
/// GCHandle from the value this stores at offset 0.
/// </summary>
internal unsafe static LanguageSupport* AllocateNativeHandle(LanguageSupport* p) {
    AllocateGCHandle((NativeHandle*)p);
    return p;
}

internal unsafe static void FreeNativeHandle(LanguageSupport* p) {
    FreeGCHandle((NativeHandle*)p);
}

[DebuggerStepThrough()]
internal unsafe static NativeHandle* AllocateGCHandle(NativeHandle* p) {
    // The handle starts with a null target, and a normal handle does not pin its target, so the
    // string set later can be reached only through the handle and not by address.
    IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
    *(int*)p = (int)ptr.ToPointer();
    return p;
}

/// <summary>
/// Frees the handle and writes 0 back, so the native block no longer holds the value of a handle
/// that has been released.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static void FreeGCHandle(NativeHandle* p) {
    IntPtr target = new IntPtr(*(int*)p);
    GCHandle handle = (GCHandle)target;
    handle.Free();
    *(int*)p = 0;
}

/// <summary>
/// Replaces only the handle's target; the handle value in native memory stays the same, so repeated
/// calls overwrite the message without allocating a new handle.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static NativeHandle* SetHandleMessage(NativeHandle* p, string value) {
    IntPtr target = new IntPtr(*(int*)p);
    GCHandle handle = (GCHandle)target;
    handle.Target = value;
    return p;
}

/// <summary>
/// Returns null if no message has been set since the handle was allocated, because AllocateGCHandle
/// starts the target at null.
/// </summary>
internal unsafe static string GetHandleMessage(NativeHandle* p) {
    IntPtr target = new IntPtr(*(int*)p);
    GCHandle handle = (GCHandle)target;
    return (string)handle.Target;
}

/// <summary>
/// Returns null when no lock handle is stored. Otherwise it returns the GCHandle itself boxed as a
/// ValueType, not its target.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static ValueType GetLockHandle() {
    if (lockHandle != null) {
        return GCHandle.FromIntPtr(new IntPtr(lockHandle));
    }
    return null;
}

/// <summary>
/// True when GetLockObject returns a non-null object; EnsureLockObject and both lock helpers test
/// this before touching the lock.
/// </summary>
[DebuggerStepThrough()]
internal static bool HasLockObject() {
    return GetLockObject() != null;
}

/// <summary>
/// The first call creates the lock object and resets lockDepth to 0 before the increment, so it
/// leaves a depth of 1. A second call skips creation and leaves 2, which then needs two
/// DecrementLockDepth calls.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static void EnsureLockObject() {
    if (!HasLockObject()) {
        lockHandle = null;
        SetLockObject(new object());
        lockDepth = 0;
    }
    lockDepth++;
}

/// <summary>
/// Returns whether Monitor.Enter actually ran. A caller should call TryExitLock only when this
/// returned true, or Monitor.Exit would run on a lock the thread does not hold.
/// </summary>
[DebuggerStepThrough()]
internal static bool TryEnterLock() {
    bool sup0c0 = false;
    if (HasLockObject()) {
        Monitor.Enter(GetLockObject());
        sup0c0 = true;
    }
    return sup0c0;
}

/// <summary>
/// Returns false without touching the monitor when there is no lock object, for example after
/// FreeLockHandle has run.
/// </summary>
[DebuggerStepThrough()]
internal static bool TryExitLock() {
    bool sup0c0 = false;
    if (HasLockObject()) {
        Monitor.Exit(GetLockObject());
        sup0c0 = true;
    }
    return sup0c0;
}

/// <summary>
/// Raises lockDepth through EnsureLockObject and then confirms that a lock object exists; the
/// _initatexit methods allocate only when this returns true.
/// </summary>
[DebuggerStepThrough()]
internal static bool EnsureAndCheckLock() {
    EnsureLockObject();
    return HasLockObject();
}

/// <summary>
/// Each EnsureLockObject must be paired with one call here. FreeLockHandle runs when the count
/// returns to zero, so an extra call would push lockDepth below zero and FreeLockHandle would not
/// run.
/// </summary>
[DebuggerStepThrough()]
internal static void DecrementLockDepth() {
    lockDepth--;
    if (lockDepth == 0) {
        FreeLockHandle();
    }
}

/// <summary>
/// The block holds 32 pointer-sized entries, which matches __exit_list_size = 32. The begin and
/// end pointers start out equal, meaning the list is empty. The block is stored encoded and must be
/// decoded before use.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static int _initatexit_m() {
    int _ret = 0;
    // The list is allocated only if the lock check passes; otherwise 0 is returned and the begin
    // and end pointers keep their previous values.
    if (EnsureAndCheckLock()) {
        // 32 slots of IntPtr.Size bytes give 128 bytes in a 32-bit process and 256 in a 64-bit
        // one; AllocHGlobal throws OutOfMemoryException instead of returning null if the memory is
        // not available.
        __onexitbegin_m = _encode_pointer(Marshal.AllocHGlobal(32 * IntPtr.Size).ToPointer());
        __onexitend_m = __onexitbegin_m;
        __exit_list_size = 32u;
        _ret = 1;
    }
    return _ret;
}

/// <summary>
/// Builds the per-domain exit list the same way as _initatexit_m, with the same 32-slot block and
/// encoded begin and end pointers, but returns 1 whether or not the lock check passed.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static int _initatexit_app_domain() {
    if (EnsureAndCheckLock()) {
        __onexitbegin_app_domain = _encode_pointer(Marshal.AllocHGlobal(32 * IntPtr.Size).ToPointer());
        __onexitend_app_domain = __onexitbegin_app_domain;
        __exit_list_size_app_domain = 32u;
    }
    return 1;
}

[DebuggerStepThrough()]
internal static ModuleHandle GetThisModuleHandle() {
    return typeof(ThisModule).Module.ModuleHandle;
}

/// <summary>
/// Treats the value passed in as a metadata method token: the value is cast to int, resolved
/// against this module, and the native entry point of the resulting method is returned as a
/// function pointer.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken) {
    IntPtr nativePtr = GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer();
    return (delegate*<void*>)nativePtr.ToPointer();
}

internal static int _AfxInitManaged() {
    return 0;
}

internal unsafe static void SerializeObject(CObject* p, CArchive* ar) { }

/// <summary>
/// Pairs with AllocateBuffer: both go through the native allocation imports, so a buffer from
/// AllocateBuffer must be released here and not through Marshal or GC methods.
/// </summary>
internal unsafe static void DeleteBuffer(void* p) {
    delete(p);
}

internal unsafe static void* AllocateBuffer(uint nSize) {
    return AllocateMemory(nSize);
}

internal unsafe static void DestructObject(CObject* p) { }

internal unsafe static void DumpObject(CObject* p, CDumpContext* dc) { }

/// <summary>
/// CCompilerErrorObj layout as used here: offset 4 holds the warning flag as a bool, offset 8 the
/// line and offset 12 the column, each written straight into native memory.
/// </summary>
internal unsafe static void SetErrorLine(CCompilerErrorObj* p, int nVal) {
    *(int*)((IntPtr)p + 8) = nVal;
}

internal unsafe static void SetErrorColumn(CCompilerErrorObj* p, int nVal) {
    *(int*)((IntPtr)p + 12) = nVal;
}

internal unsafe static void SetErrorIsWarning(CCompilerErrorObj* p, bool bVal) {
    *(bool*)((IntPtr)p + 4) = bVal;
}

/// <summary>
/// Returns the address of a list embedded at offset 92 of the object, not a copy, so the pointer is
/// valid only while p is.
/// </summary>
internal unsafe static CObList* GetCompileErrorList(CCompileObj* p) {
    return (CObList*)((IntPtr)p + 92);
}

/// <summary>
/// Returns p as is without reading t.
/// </summary>
internal unsafe static ICSCompilerWrapper* AssignCompilerWrapper(ICSCompilerWrapper* p, ICSCompilerWrapper* t) {
    return p;
}

internal unsafe static ICLZManagementWrapper* AssignManagementWrapper(ICLZManagementWrapper* p, ICLZManagementWrapper* t) {
    return p;
}

internal unsafe static IXmlHelper* AssignXmlHelper(IXmlHelper* p, IXmlHelper* t) {
    return p;
}

/// <summary>
/// The compiler wrapper keeps a GCHandle value at offset 44; this is true when that handle's
/// target, the CSCompilerManager, is non-null.
/// </summary>
internal unsafe static bool HasCompilerManager(CSCompilerWrapper* p) {
    bool sup0c0;
    IntPtr target = new IntPtr(*(int*)((IntPtr)p + 44));
    GCHandle handle = (GCHandle)target;
    sup0c0 = handle.Target != null;
    bool result = sup0c0;
    return result;
}

/// <summary>
/// The flag at offset 6 changes only when a manager is attached; with no manager the call is
/// silently ignored.
/// </summary>
internal unsafe static void SetGenerateInMemory(CSCompilerWrapper* p, bool genInMemory) {
    IntPtr target = new IntPtr(*(int*)((IntPtr)p + 44));
    GCHandle handle = (GCHandle)target;
    if (handle.Target != null) {
        *(bool*)((IntPtr)p + 6) = genInMemory;
    }
}

/// <summary>
/// Same guard as SetGenerateInMemory, for the flag at offset 4.
/// </summary>
internal unsafe static void SetGenerateExecutable(CSCompilerWrapper* p, bool genExecutable) {
    IntPtr target = new IntPtr(*(int*)((IntPtr)p + 44));
    GCHandle handle = (GCHandle)target;
    if (handle.Target != null) {
        *(bool*)((IntPtr)p + 4) = genExecutable;
    }
}

/// <summary>
/// Same guard, for the flag at offset 5.
/// </summary>
internal unsafe static void SetGenerateDebugInfo(CSCompilerWrapper* p, bool genDebugInfo) {
    IntPtr target = new IntPtr(*(int*)((IntPtr)p + 44));
    GCHandle handle = (GCHandle)target;
    if (handle.Target != null) {
        *(bool*)((IntPtr)p + 5) = genDebugInfo;
    }
}

/// <summary>
/// Same guard, for the 32-bit warning level at offset 8.
/// </summary>
internal unsafe static void SetWarningLevel(CSCompilerWrapper* p, int warnLevel) {
    IntPtr target = new IntPtr(*(int*)((IntPtr)p + 44));
    GCHandle handle = (GCHandle)target;
    if (handle.Target != null) {
        *(int*)((IntPtr)p + 8) = warnLevel;
    }
}

/// <summary>
/// Stores the source object pointer at offset 40 as a 32-bit int; unlike the setters above, this
/// one does not check the manager handle.
/// </summary>
internal unsafe static void SetCompileSource(CSCompilerWrapper* p, CCompileSourceObj* CompSrcObj) {
    *(int*)((IntPtr)p + 40) = (int)CompSrcObj;
}

/// <summary>
/// Copies field by field in layout order: three flag bytes at 4 to 6, the warning level at 8, a
/// native string at 12, the source pointer at 40, the manager at 44 and an ATL string at 48.
/// Afterwards both wrappers point to the same source object.
/// </summary>
internal unsafe static CSCompilerWrapper* CopyCompilerSettings(CSCompilerWrapper* p, CSCompilerWrapper* t) {
    *(byte*)((IntPtr)p + 4) = *(byte*)((IntPtr)t + 4);
    *(byte*)((IntPtr)p + 5) = *(byte*)((IntPtr)t + 5);
    *(byte*)((IntPtr)p + 6) = *(byte*)((IntPtr)t + 6);
    *(int*)((IntPtr)p + 8) = *(int*)((IntPtr)t + 8);
    // The string at offset 12 is assigned through its native assignment operator rather than by
    // copying bytes, so the native string's own copy logic runs.
    AssignStdHandle((std.LargeBlock*)((IntPtr)p + 12), (std.LargeBlock*)((IntPtr)t + 12));
    *(int*)((IntPtr)p + 40) = *(int*)((IntPtr)t + 40);
    // The manager is copied by setting the target of p's existing handle, not by copying the
    // handle value, so each wrapper keeps its own GCHandle and freeing one leaves the other valid.
    IntPtr target = new IntPtr(*(int*)((IntPtr)t + 44));
    GCHandle handle = (GCHandle)target;
    CSCompilerManager managerObj = (CSCompilerManager)handle.Target;
    IntPtr ptr = new IntPtr(*(int*)((IntPtr)p + 44));
    GCHandle handle2 = (GCHandle)ptr;
    handle2.Target = managerObj;
    AssignAtlString((ATL.SmallBlock*)((IntPtr)p + 48), (ATL.SmallBlock*)((IntPtr)t + 48));
    return p;
}

/// <summary>
/// Like GetCompileErrorList, these return addresses of lists embedded in the wrapper, errors at
/// offset 12 and warnings at offset 40, so they are valid only while p is.
/// </summary>
internal unsafe static CStringList* GetManagementErrors(CLZManagementWrapper* p) {
    return (CStringList*)((IntPtr)p + 12);
}

internal unsafe static CStringList* GetManagementWarnings(CLZManagementWrapper* p) {
    return (CStringList*)((IntPtr)p + 40);
}

internal unsafe static CXmlHelper* AssignXmlHelperImpl(CXmlHelper* p, CXmlHelper* t) {
    return p;
}

internal unsafe static void DeleteCompilerWrapper(ICSCompilerWrapper* instance) {
    delete((void*)instance);
}

/// <summary>
/// The management wrapper keeps a GCHandle value at offset 4. A null target gives a
/// NullReferenceException and a target of another type an InvalidCastException; the same holds in
/// the two methods below.
/// </summary>
internal unsafe static void SaveManagementProjectInfo(CLZManagementWrapper* p) {
    IntPtr target = new IntPtr(*(int*)((IntPtr)p + 4));
    GCHandle handle = (GCHandle)target;
    ((CLZManagementHelper)handle.Target).SaveProjectInfo();
}

internal unsafe static void CommitManagementTransaction(CLZManagementWrapper* p) {
    IntPtr target = new IntPtr(*(int*)((IntPtr)p + 4));
    GCHandle handle = (GCHandle)target;
    ((CLZManagementHelper)handle.Target).CommitVerificationTransaction();
}

internal unsafe static bool IsManagementInFipsMode(CLZManagementWrapper* p) {
    IntPtr target = new IntPtr(*(int*)((IntPtr)p + 4));
    GCHandle handle = (GCHandle)target;
    return ((CLZManagementHelper)handle.Target).IsInFipsMode();
}

/// <summary>
/// Like DeleteCompilerWrapper and DeleteXmlHelper, this passes the interface pointer straight to
/// the native delete import.
/// </summary>
internal unsafe static void DeleteManagementWrapper(ICLZManagementWrapper* instance) {
    delete((void*)instance);
}

internal unsafe static void DeleteXmlHelper(IXmlHelper* instance) {
    delete((void*)instance);
}

/// <summary>
/// Frees the handle and zeroes the stored value; calling GetCSCompilerManager on the block after
/// this does not reach the old manager.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static void FreeManagerHandle(ManagerHandle* p) {
    IntPtr target = new IntPtr(*(int*)p);
    GCHandle handle = (GCHandle)target;
    handle.Free();
    *(int*)p = 0;
}

/// <summary>
/// Casts the target directly, so a handle holding some other type throws InvalidCastException, and
/// a null target returns null.
/// </summary>
internal unsafe static CSCompilerManager GetCSCompilerManager(ManagerHandle* p) {
    IntPtr target = new IntPtr(*(int*)p);
    GCHandle handle = (GCHandle)target;
    return (CSCompilerManager)handle.Target;
}

/// <summary>
/// Same release pattern as FreeManagerHandle, for the helper handle.
/// </summary>
[DebuggerStepThrough()]
internal unsafe static void FreeHelperHandle(HelperHandle* p) {
    IntPtr target = new IntPtr(*(int*)p);
    GCHandle handle = (GCHandle)target;
    handle.Free();
    *(int*)p = 0;
}

/// <summary>
/// Casts the handle's target to CLZManagementHelper, so a target of another type throws
/// InvalidCastException.
/// </summary>
internal unsafe static CLZManagementHelper GetCLZManagementHelper(HelperHandle* p) {
    IntPtr target = new IntPtr(*(int*)p);
    GCHandle handle = (GCHandle)target;
    return (CLZManagementHelper)handle.Target;
}
}

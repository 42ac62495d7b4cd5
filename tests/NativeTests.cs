/*
 * Calls the module's native-side helpers directly in the test domain. Covers handle messages, the
 * DLL attach blocks and raw detach registration, the shutdown-pending rule, startup queries,
 * method-token resolution, native buffer deletion and the assignment helpers. Tests that change
 * Module1 statics put them back before asserting, so a failing assert cannot leave other tests
 * running with altered state.
 */
using System;
using System.Reflection;
using CrtImplementationDetails;
using Xunit;

public unsafe class NativeTests {
    /// <summary>
    /// Decodes both ends of the process exit list and divides their byte distance by the pointer
    /// size. For example, 24 bytes with 8-byte pointers means 3 entries.
    /// </summary>
    private static long ProcessExitListLength() {
        return ((byte*)Module1._decode_pointer(Module1.__onexitend_m) - (byte*)Module1._decode_pointer(Module1.__onexitbegin_m)) / IntPtr.Size;
    }

    [Fact]
    public void ErrorMessageHandleRoundTrips() {
        NativeHandle handle;
        Module1.AllocateGCHandle(&handle);
        Module1.SetHandleMessage(&handle, "stage failed");
        Assert.Equal("stage failed", Module1.GetHandleMessage(&handle));
        Module1.FreeGCHandle(&handle);
        // Freeing zeroes the handle slot.
        Assert.Equal(0, *(int*)&handle);
    }

    [Fact]
    public void DllAttachFillsTheBlockAndRegistersTheRawDetach() {
        // The block starts uninitialised on the stack, so both ints seen afterwards were written
        // by InitializePostDllMain.
        PostDllMain block;
        Module1.InitializePostDllMain(&block);
        Assert.Equal(1, *(int*)&block);
        Assert.Equal(0x10000000, *((int*)&block + 1));
        Module1.UninitializePostDllMain(&block);
        PostRawDllMain raw;
        Assert.True(Module1.InitializePostRawDllMain(&raw) == &raw);
        long length = ProcessExitListLength();
        // Registration must add exactly one entry to the process list.
        Module1.RegisterRawExitCallback();
        Assert.Equal(length + 1, ProcessExitListLength());
        Module1.RawExitCallback();
    }

    /// <summary>
    /// Field values of uint.MaxValue match the fields' initial values. Only a DllMain reason of 0
    /// or 1 with the other reason at that initial value means no shutdown is pending; the rows with
    /// 1 and 1, or with 2, expect pending.
    /// </summary>
    [Theory]
    [InlineData(uint.MaxValue, uint.MaxValue, true)]
    [InlineData(1u, 1u, true)]
    [InlineData(0u, uint.MaxValue, false)]
    [InlineData(1u, uint.MaxValue, false)]
    [InlineData(2u, uint.MaxValue, true)]
    public void NativeShutdownIsPendingUnlessDllMainAttachedOrDetached(uint dllmainReason, uint vcclritReason, bool pending) {
        Module1.__native_dllmain_reason = dllmainReason;
        Module1.__native_vcclrit_reason = vcclritReason;
        bool result = Module1.IsNativeShutdownPending();
        // Restored before the assert so a failure does not leave the shared fields changed.
        Module1.__native_dllmain_reason = Module1.__native_vcclrit_reason = uint.MaxValue;
        Assert.Equal(pending, result);
    }

    [Fact]
    public void StartupQueriesAnswerForTheLoadedModule() {
        // The loaded module needs no process initialisation until a process flag such as
        // rawDllMainAttached is cleared; the flag is restored before the check.
        Assert.False(Module1.NeedsProcessInitialization());
        Module1.rawDllMainAttached = false;
        bool processPartMissing = Module1.NeedsProcessInitialization();
        Module1.rawDllMainAttached = true;
        Assert.True(processPartMissing);
        Assert.Equal(0, Module1.IgnoreCookie(null));
        Assert.Equal(0, Module1._AfxInitManaged());
    }

    [Fact]
    public void ResolvedMethodTokenCallsTheMethod() {
        // The metadata token of GetLockObject is passed in place of a pointer. Once resolved,
        // calling it must return the same lock object.
        int token = typeof(Module1).GetMethod("GetLockObject", BindingFlags.Static | BindingFlags.NonPublic).MetadataToken;
        var method = (delegate*<object>)Module1.ResolveMethodPointer((delegate*<void*>)token);
        Assert.Same(Module1.GetLockObject(), method());
    }

    [Fact]
    public void NativeMemoryIsAllocatedAndDeleted() {
        // Writing byte 15 checks that all 16 requested bytes are usable. Each delete helper then
        // releases one of the blocks.
        var blocks = new byte*[4];
        for (int i = 0; i < blocks.Length; i++) {
            blocks[i] = (byte*)Module1.AllocateBuffer(16);
            blocks[i][15] = 1;
        }
        Module1.DeleteBuffer(blocks[0]);
        Module1.DeleteCompilerWrapper((ICSCompilerWrapper*)blocks[1]);
        Module1.DeleteManagementWrapper((ICLZManagementWrapper*)blocks[2]);
        Module1.DeleteXmlHelper((IXmlHelper*)blocks[3]);
    }

    [Fact]
    public void AssignReturnsTheLeftOperand() {
        // Single bytes serve as operands because only the returned address is compared with the
        // left operand.
        byte left, right;
        Assert.True(Module1.AssignCompilerWrapper((ICSCompilerWrapper*)&left, (ICSCompilerWrapper*)&right) == &left);
        Assert.True(Module1.AssignManagementWrapper((ICLZManagementWrapper*)&left, (ICLZManagementWrapper*)&right) == &left);
        Assert.True(Module1.AssignXmlHelper((IXmlHelper*)&left, (IXmlHelper*)&right) == &left);
        Assert.True(Module1.AssignXmlHelperImpl((CXmlHelper*)&left, (CXmlHelper*)&right) == &left);
    }
}

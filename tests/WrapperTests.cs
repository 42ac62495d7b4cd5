/*
 * Tests the wrapper accessors on blocks built by hand with the native sizes and zero-filled.
 * Checks raw offsets: compiler options at 4 to 8, strings at 12 and 48, source at 40, manager
 * handle at 44; management helper at 4, errors at 12, warnings at 40; compile error fields. Also
 * checks that freed handle slots read zero and cannot be freed twice.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using CSharpCompiler;
using Xunit;

public unsafe class WrapperTests {
    /// <summary>
    /// Marshal.AllocHGlobal does not clear memory, so the loop zeroes it and unset fields read as
    /// 0.
    /// </summary>
    private static byte* NewBlock(int size) {
        byte* block = (byte*)Marshal.AllocHGlobal(size);
        for (int i = 0; i < size; i++) {
            block[i] = 0;
        }
        return block;
    }

    /// <summary>
    /// Stores the manager's GCHandle as a 32-bit int at offset 44; a null manager still gets a
    /// handle.
    /// </summary>
    private static CSCompilerWrapper* NewCompilerWrapper(CSCompilerManager manager) {
        byte* wrapper = NewBlock(56);
        *(int*)(wrapper + 44) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(manager));
        return (CSCompilerWrapper*)wrapper;
    }

    /// <summary>
    /// These values are what the assertions expect: 1 in bytes 4, 5 and 6, and 3 at offset 8.
    /// </summary>
    private static void SetOptions(CSCompilerWrapper* wrapper) {
        Module1.SetGenerateExecutable(wrapper, true);
        Module1.SetGenerateDebugInfo(wrapper, true);
        Module1.SetGenerateInMemory(wrapper, true);
        Module1.SetWarningLevel(wrapper, 3);
    }

    [Fact]
    public void CompilerWrapperStoresOptionsAndSourceForItsManager() {
        var manager = new CSCompilerManager();
        CSCompilerWrapper* wrapper = NewCompilerWrapper(manager);
        SetOptions(wrapper);
        // The address is only stored and compared at offset 40, never dereferenced.
        Module1.SetCompileSource(wrapper, (CCompileSourceObj*)0x2000);
        byte* block = (byte*)wrapper;
        Assert.True(Module1.HasCompilerManager(wrapper));
        // The executable, debug-info and in-memory flags are expected in consecutive bytes 4, 5
        // and 6.
        Assert.Equal(new byte[] { 1, 1, 1 }, new[] { block[4], block[5], block[6] });
        Assert.Equal(3, *(int*)(block + 8));
        Assert.Equal(0x2000, *(int*)(block + 40));
        Assert.Same(manager, Module1.GetCSCompilerManager((ManagerHandle*)(block + 44)));
    }

    [Fact]
    public void OptionsWithoutAManagerAreDropped() {
        CSCompilerWrapper* wrapper = NewCompilerWrapper(null);
        SetOptions(wrapper);
        Assert.False(Module1.HasCompilerManager(wrapper));
        // Reading bytes 0 to 7 as a long and the int at 8 shows every option setter left the block
        // untouched when there was no manager.
        Assert.Equal(0L, *(long*)wrapper);
        Assert.Equal(0, *((int*)wrapper + 2));
    }

    [Fact]
    public void CopiedSettingsShareTheManagerThroughEachWrappersOwnHandle() {
        var manager = new CSCompilerManager();
        byte* source = (byte*)NewCompilerWrapper(manager);
        SetOptions((CSCompilerWrapper*)source);
        Module1.SetCompileSource((CSCompilerWrapper*)source, (CCompileSourceObj*)0x2000);
        *(IntPtr*)(source + 12) = Marshal.StringToHGlobalAnsi("/optimize+");
        *(IntPtr*)(source + 48) = Marshal.StringToHGlobalAnsi("Hello.exe");
        byte* copy = (byte*)NewCompilerWrapper(null);
        // Saved first so the test can show the copy keeps its own handle value.
        int copyHandle = *(int*)(copy + 44);
        Assert.True(Module1.CopyCompilerSettings((CSCompilerWrapper*)copy, (CSCompilerWrapper*)source) == copy);
        Assert.Equal(new byte[] { 1, 1, 1 }, new[] { copy[4], copy[5], copy[6] });
        Assert.Equal(3, *(int*)(copy + 8));
        Assert.Equal("/optimize+", Marshal.PtrToStringAnsi(*(IntPtr*)(copy + 12)));
        Assert.Equal(0x2000, *(int*)(copy + 40));
        Assert.Equal("Hello.exe", Marshal.PtrToStringAnsi(*(IntPtr*)(copy + 48)));
        Assert.Equal(copyHandle, *(int*)(copy + 44));
        // Freeing the source's handle before the lookup proves the copy reaches the manager
        // through its own handle.
        Module1.FreeManagerHandle((ManagerHandle*)(source + 44));
        Assert.Same(manager, Module1.GetCSCompilerManager((ManagerHandle*)(copy + 44)));
        Module1.FreeManagerHandle((ManagerHandle*)(copy + 44));
    }

    [Fact]
    public void CompileResultsAreWrittenAtTheirOffsets() {
        // Sixteen zeroed bytes: the warning flag is expected at offset 4, the line at 8 and the
        // column at 12.
        byte* error = NewBlock(16);
        Module1.SetErrorIsWarning((CCompilerErrorObj*)error, true);
        Module1.SetErrorLine((CCompilerErrorObj*)error, 12);
        Module1.SetErrorColumn((CCompilerErrorObj*)error, 7);
        Assert.Equal(1, error[4]);
        Assert.Equal(12, *(int*)(error + 8));
        Assert.Equal(7, *(int*)(error + 12));
        // The pointer is not dereferenced; GetCompileErrorList only adds 92, so 0x1000 gives
        // 0x105C.
        var compile = (CCompileObj*)0x1000;
        Assert.Equal(0x1000 + 92, (long)Module1.GetCompileErrorList(compile));
    }

    [Fact]
    public void ManagementWrapperReachesItsHelper() {
        var helper = new CLZManagementHelper();
        byte* wrapper = NewBlock(68);
        *(int*)(wrapper + 4) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(helper));
        Module1.SaveManagementProjectInfo((CLZManagementWrapper*)wrapper);
        Module1.CommitManagementTransaction((CLZManagementWrapper*)wrapper);
        // The helper answers from CryptoConfig.AllowOnlyFipsAlgorithms, so the module's result
        // must equal it on any machine.
        Assert.Equal(CryptoConfig.AllowOnlyFipsAlgorithms, Module1.IsManagementInFipsMode((CLZManagementWrapper*)wrapper));
        Assert.Equal((1, 1), (helper.savedProjectInfo, helper.committedTransactions));
        // Errors and warnings are returned as addresses inside the block, at offsets 12 and 40.
        Assert.True(Module1.GetManagementErrors((CLZManagementWrapper*)wrapper) == wrapper + 12);
        Assert.True(Module1.GetManagementWarnings((CLZManagementWrapper*)wrapper) == wrapper + 40);
        Assert.Same(helper, Module1.GetCLZManagementHelper((HelperHandle*)(wrapper + 4)));
        Module1.FreeHelperHandle((HelperHandle*)(wrapper + 4));
    }

    [Fact]
    public void FreedHandleSlotsAreZeroSoASecondFreeFails() {
        byte* compiler = (byte*)NewCompilerWrapper(new CSCompilerManager());
        Module1.FreeManagerHandle((ManagerHandle*)(compiler + 44));
        Assert.Equal(0, *(int*)(compiler + 44));
        // The slot now holds zero, and GCHandle.FromIntPtr of a zero value throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Module1.FreeManagerHandle((ManagerHandle*)(compiler + 44)));
        byte* management = NewBlock(68);
        *(int*)(management + 4) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(new CLZManagementHelper()));
        Module1.FreeHelperHandle((HelperHandle*)(management + 4));
        Assert.Equal(0, *(int*)(management + 4));
        // The helper slot behaves the same way: zeroed after the free, so freeing it again throws.
        Assert.Throws<InvalidOperationException>(() => Module1.FreeHelperHandle((HelperHandle*)(management + 4)));
    }
}

// The example host does the native host's part: it loads the module, registers an exit callback
// and drives the compiler and management wrappers through the module's own calls.
using System;
using System.Runtime.InteropServices;
using CSharpCompiler;

/// <summary>
/// Main runs two independent walkthroughs on raw native-sized blocks: a compiler wrapper whose
/// settings are copied into a second wrapper, then a management wrapper that forwards calls to a
/// managed helper.
/// </summary>
internal static unsafe class Host {
    private static void Main() {
        // Reading a Module1 static field is the first use of the class, so its static constructor
        // loads the module before this line prints.
        Console.WriteLine($"Module loaded {Module1.loadCount} time(s), startup state {Module1.__native_startup_state}");
        // The entry goes on the process exit list, which RunExitList calls from last to first. The
        // -1 return, given when there is no lock, is not checked here.
        Module1._atexit_m(&OnModuleUnload);

        // The manager's GCHandle sits at offset 44. The next two lines put ANSI strings at offset
        // 12 for options and offset 48 for the output name.
        CSCompilerWrapper* source = NewCompilerWrapper(new CSCompilerManager());
        *(IntPtr*)((byte*)source + 12) = Marshal.StringToHGlobalAnsi("/optimize+");
        *(IntPtr*)((byte*)source + 48) = Marshal.StringToHGlobalAnsi("Hello.exe");
        // These setters write into the same block at offset 4 for the executable flag and offset 8
        // for the warning level, as the printout below reads them back.
        Module1.SetGenerateExecutable(source, true);
        Module1.SetWarningLevel(source, 4);
        // The address is only stored at offset 40 and printed back as an int; the host never
        // dereferences it.
        Module1.SetCompileSource(source, (CCompileSourceObj*)0x1000);
        // GCHandle.Alloc accepts null, so the copy still gets its own handle slot at offset 44
        // even without a manager.
        CSCompilerWrapper* copy = NewCompilerWrapper(null);
        // The copy keeps its own handle value at offset 44, yet it reaches the same manager
        // afterwards. The last printed comparison checks this.
        Module1.CopyCompilerSettings(copy, source);
        Console.WriteLine($"Copy: executable {*((bool*)copy + 4)}, warning level {*(int*)((byte*)copy + 8)}, " +
            $"options {Marshal.PtrToStringAnsi(*(IntPtr*)((byte*)copy + 12))}, source 0x{*(int*)((byte*)copy + 40):x}, " +
            $"name {Marshal.PtrToStringAnsi(*(IntPtr*)((byte*)copy + 48))}, " +
            $"same manager {Module1.GetCSCompilerManager((ManagerHandle*)((byte*)copy + 44)) == Module1.GetCSCompilerManager((ManagerHandle*)((byte*)source + 44))}");
        // Each wrapper is released separately: its handle, then both string slots, then the block
        // itself.
        FreeCompilerWrapper(source);
        FreeCompilerWrapper(copy);

        var helper = new CLZManagementHelper();
        // The block is 68 bytes to match CLZManagementWrapper. The next line stores the helper's
        // GCHandle at offset 4, which is where the management calls look for it.
        CLZManagementWrapper* management = (CLZManagementWrapper*)NewBlock(68);
        *(int*)((byte*)management + 4) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(helper));
        // Each call should reach the helper once, so both counters print 1.
        Module1.SaveManagementProjectInfo(management);
        Module1.CommitManagementTransaction(management);
        Console.WriteLine($"Helper: saved {helper.savedProjectInfo}, committed {helper.committedTransactions}, " +
            $"FIPS mode {Module1.IsManagementInFipsMode(management)}");
        // The handle slot lives inside the block, so it must be freed before DeleteBuffer releases
        // that memory.
        Module1.FreeHelperHandle((HelperHandle*)((byte*)management + 4));
        Module1.DeleteBuffer(management);
    }

    /// <summary>
    /// Runs only when the process exit list is run, not when Main returns.
    /// </summary>
    private static void OnModuleUnload() {
        Console.WriteLine("Module unloaded at process exit");
    }

    /// <summary>
    /// Zero-fills the buffer so that unset flags, ints and pointer slots read as 0. A size of 0
    /// skips the loop.
    /// </summary>
    private static void* NewBlock(uint size) {
        void* block = Module1.AllocateBuffer(size);
        for (uint i = 0; i < size; i++) {
            ((byte*)block)[i] = 0;
        }
        return block;
    }

    /// <summary>
    /// The handle is kept as a 32-bit int at offset 44, the 4-byte slot that ManagerHandle
    /// describes.
    /// </summary>
    private static CSCompilerWrapper* NewCompilerWrapper(CSCompilerManager manager) {
        CSCompilerWrapper* wrapper = (CSCompilerWrapper*)NewBlock(56);
        *(int*)((byte*)wrapper + 44) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(manager));
        return wrapper;
    }

    /// <summary>
    /// Order matters: the handle and both string slots are read from inside the block, so the block
    /// goes last. Marshal.FreeHGlobal does nothing for a zero pointer.
    /// </summary>
    private static void FreeCompilerWrapper(CSCompilerWrapper* wrapper) {
        Module1.FreeManagerHandle((ManagerHandle*)((byte*)wrapper + 44));
        Marshal.FreeHGlobal(*(IntPtr*)((byte*)wrapper + 12));
        Marshal.FreeHGlobal(*(IntPtr*)((byte*)wrapper + 48));
        Module1.DeleteBuffer(wrapper);
    }
}

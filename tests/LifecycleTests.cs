/*
 * Tests the module's load, exit-list and lock lifecycle. Any scenario that changes module state
 * runs in a fresh AppDomain, which gets its own Module1 statics and therefore its own load.
 * Because a cross-domain callback cannot return a value, scenarios append text to a process
 * environment variable. Unloading the domain runs the module's unload handling, and RunInNewDomain
 * reads the variable only after the unload, so records made during teardown are included.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CrtImplementationDetails;
using Xunit;

public unsafe class LifecycleTests {
    // What a scenario in another app domain records crosses back through the process environment.
    private const string Result = "MODULE1_TEST_RESULT";

    /// <summary>
    /// Clears the variable, runs the scenario in a domain that shares this domain's setup, unloads
    /// it, and reads the variable last. Reading before AppDomain.Unload would miss anything
    /// recorded by exit callbacks or unload handlers.
    /// </summary>
    private static string RunInNewDomain(CrossAppDomainDelegate scenario) {
        Environment.SetEnvironmentVariable(Result, null);
        AppDomain domain = AppDomain.CreateDomain("scenario", null, AppDomain.CurrentDomain.SetupInformation);
        domain.DoCallBack(scenario);
        AppDomain.Unload(domain);
        return Environment.GetEnvironmentVariable(Result);
    }

    /// <summary>
    /// Appends rather than sets: concatenating a missing value (null) with text gives just the
    /// text, so the first record starts the string.
    /// </summary>
    private static void Record(string text) {
        Environment.SetEnvironmentVariable(Result, Environment.GetEnvironmentVariable(Result) + text);
    }

    private static void RecordCallback() {
        Record("callback;");
    }

    /// <summary>
    /// Marks the first entry registered, so its position in the output shows the run order.
    /// </summary>
    private static void RecordFirst() {
        Record("first");
    }

    /// <summary>
    /// Makes an exit callback fail, so the test can check how the module reports a failure while
    /// running its lists.
    /// </summary>
    private static void Throw() {
        throw new InvalidOperationException("exit callback");
    }

    [Fact]
    public void FirstUseLoadsTheModuleOnce() {
        // These facts run in the default test domain, where the first use of Module1 has loaded it
        // exactly once.
        Assert.Equal(1, Module1.loadCount);
        Assert.Equal(1, Module1.appExitRegistered);
        Assert.True(Module1.rawDllMainAttached && Module1.postDllMainAttached && Module1.cexitPending);
        Assert.Equal(Module1.__enative_startup_state.__initialized, Module1.__native_startup_state);
        Assert.True(Module1.HasLockObject());
        // fixed pins the static struct so its two ints can be read through a pointer.
        fixed (PostDllMain* block = &Module1.postDllMain) {
            Assert.Equal(1, *(int*)block);
            Assert.Equal(0x10000000, *(int*)((byte*)block + 4));
        }
    }

    [Fact]
    public void LoadWithoutTheStandInLibraryFailsWithTheStageMessage() {
        // A fresh folder that holds only the two assemblies makes the native library unavailable
        // in the new domain's base directory.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        File.Copy(typeof(Module1).Assembly.Location, Path.Combine(dir, "Program.dll"));
        File.Copy(typeof(LifecycleTests).Assembly.Location, Path.Combine(dir, "Program.Tests.dll"));
        AppDomain domain = AppDomain.CreateDomain("no stand-in", null, new AppDomainSetup { ApplicationBase = dir });
        // A failing static constructor surfaces as TypeInitializationException. Its inner
        // TypeLoadException carries the message of the stage that failed.
        var e = Assert.Throws<TypeInitializationException>(() => domain.DoCallBack(() => _ = Module1.loadCount));
        // The domain is unloaded before the folder is deleted, so the copied assemblies are no
        // longer held.
        AppDomain.Unload(domain);
        Directory.Delete(dir, true);
        var load = Assert.IsType<TypeLoadException>(e.InnerException);
        Assert.Equal("The C++ module failed to load while attempting to initialize the default appdomain.\n", load.Message);
        Assert.IsType<DllNotFoundException>(load.InnerException);
    }

    [Fact]
    public void FailureWhileReleasingAFailedLoadHoldsBothExceptions() {
        // Throw is registered, then the load is released with a "load" exception. The expected
        // text puts that exception first and the exit callback's exception second in one
        // AggregateException, and shows loadCount back at 0.
        Assert.Equal("load, exit callback; 0", RunInNewDomain(() => {
            Module1._atexit_m(&Throw);
            try {
                Module1.ReleaseLoadReference(null, new Exception("load"));
            } catch (AggregateException e) {
                Record($"{e.InnerExceptions[0].Message}, {e.InnerExceptions[1].Message}; {Module1.loadCount}");
            }
        }));
    }

    [Fact]
    public void UnloadRunsTheExitListsAndTearsTheModuleDown() {
        // The DomainUnload handler is added after the module's own, so it runs after teardown.
        // "callback;" comes first, then the reset state: uninitialized, every flag false, no lock
        // object, count 0.
        Assert.Equal("callback;__uninitialized False False False False 0", RunInNewDomain(() => {
            Module1._atexit_m(&RecordCallback);
            AppDomain.CurrentDomain.DomainUnload += (source, arguments) => Record(
                $"{Module1.__native_startup_state} {Module1.rawDllMainAttached} {Module1.postDllMainAttached} {Module1.cexitPending} {Module1.HasLockObject()} {Module1.loadCount}");
        }));
    }

    [Fact]
    public void UnloadOfAnEarlierLoadKeepsTheProcessListAndRunsOnce() {
        // A second load in the same domain, followed by one unload event, is expected to run the
        // app-domain list but keep the process list.
        Assert.Equal("app list run, process list kept", RunInNewDomain(() => {
            Module1._atexit_m(&RecordCallback);
            LanguageSupport languageSupport;
            Module1.AllocateNativeHandle(&languageSupport);
            Module1.LoadNativeModule(&languageSupport);
            Module1.FreeNativeHandle(&languageSupport);
            Module1.OnAppDomainUnload(null, EventArgs.Empty);
            Record(Module1.__onexitbegin_app_domain == null ? "app list run, " : "app list kept, ");
            Record(Module1.__onexitbegin_m != null ? "process list kept" : "process list run");
        }));
    }

    [Fact]
    public void ExitCallbacksRunLastFirstPastTheFirstBlock() {
        // Forty entries, on top of those the load already registered, push _atexit_m past its
        // first block, and the size reads 64. The size is recorded before unload, so it comes
        // first; RunExitList then walks from the end, so the 39 callbacks precede "first".
        string expected = "64 " + string.Concat(Enumerable.Repeat("callback;", 39)) + "first";
        Assert.Equal(expected, RunInNewDomain(() => {
            Module1._atexit_m(&RecordFirst);
            for (int i = 0; i < 39; i++) {
                Module1._atexit_m(&RecordCallback);
            }
            Record($"{Module1.__exit_list_size} ");
        }));
    }

    [Fact]
    public void LockPairsUpAndIsFreedAtDepthZero() {
        // Expected "True True True 2 False -1": the enter and exit pair up on the same monitor,
        // and depth reads 2 after one decrement. Two more decrements free the lock object, after
        // which _atexit_m cannot enter the lock and returns -1.
        Assert.Equal("True True True 2 False -1", RunInNewDomain(() => {
            object lockObject = Module1.GetLockObject();
            Module1.EnsureLockObject();
            // TryEnterLock is expected to take the monitor of the object GetLockObject returned.
            bool entered = Module1.TryEnterLock() && Monitor.IsEntered(lockObject);
            bool exited = Module1.TryExitLock() && !Monitor.IsEntered(lockObject);
            Module1.DecrementLockDepth();
            Record($"{entered} {exited} {Module1.GetLockObject() == lockObject} {Module1.lockDepth} ");
            Module1.DecrementLockDepth();
            Module1.DecrementLockDepth();
            Record($"{Module1.HasLockObject()} {Module1._atexit_m(&RecordCallback)}");
        }));
    }
}

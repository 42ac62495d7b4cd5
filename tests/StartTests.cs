using Xunit;

public unsafe class StartTests {
    [Fact]
    public void FirstUseLoadsTheModuleOnce() {
        Assert.Equal(1, Module1.bd);
        Assert.Equal(1, Module1.appExitRegistered);
        Assert.True(Module1.ba && Module1.bc && Module1.bg);
        Assert.Equal(Module1.__enative_startup_state.__initialized, Module1.__native_startup_state);
        Assert.True(Module1.HasFiberValue());
        fixed (PostDllMain* block = &Module1.postDllMain) {
            Assert.Equal(1, *(int*)block);
            Assert.Equal((int)Module1.AfxGetInstanceHandleHelper(), *(int*)((byte*)block + 4));
        }
    }
}

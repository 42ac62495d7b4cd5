// Stand-in for the managed C# compiler manager that CSCompilerWrapper holds a GCHandle to. The
// module only stores, shares and returns the manager, so it has no members.
namespace CSharpCompiler {
    internal class CSCompilerManager { }
}

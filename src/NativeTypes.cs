/*
 * Declares empty value types that stand for native C++ classes and are used only through pointers.
 * Each one carries just a fixed size from StructLayout, so sizeof and NewBlock sizes match the
 * native layout. Fields are reached by byte offsets in the calling code, and NativeCppClass marks
 * each type as a native class.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CrtImplementationDetails {
    internal class Progress {
        /// <summary>
        /// Has a single member, Ready.
        /// </summary>
        internal enum State {
            Ready
        }
    }

    internal class ThisModule { }

    /// <summary>
    /// Four bytes, passed by address to AllocateNativeHandle, LoadNativeModule and
    /// FreeNativeHandle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct LanguageSupport { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct NativeHandle { }
}

namespace std {
    [StructLayout(LayoutKind.Sequential, Size = 28)]
    [NativeCppClass]
    internal struct LargeBlock { }
}

namespace ATL {
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct SmallBlock { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    [NativeCppClass]
    internal struct AtlStringData { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    [NativeCppClass]
    internal struct IAtlStringMgr { }
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct HINSTANCE__ { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct CRuntimeClass { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct CObject { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct __POSITION { }

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct CObList { }

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct CStringList { }

/// <summary>
/// Eight bytes; the tests read two ints from it, at offset 0 and offset 4, after
/// InitializePostDllMain.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct PostDllMain { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct PostRawDllMain { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct CArchive { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct CDumpContext { }

/// <summary>
/// Sixteen bytes: the tests find the warning flag at offset 4, the line at 8 and the column at 12.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct CCompilerErrorObj { }

/// <summary>
/// The compile error list is expected at offset 92 of these 120 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 120)]
[NativeCppClass]
internal struct CCompileObj { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct CCompileSourceObj { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct ICSCompilerWrapper { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct ICLZManagementWrapper { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct IXmlHelper { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct CXmlHelper { }

/// <summary>
/// Fifty-six bytes: flags at 4 to 6, warning level at 8, options string at 12, source at 40,
/// manager handle at 44, name at 48.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
internal struct CSCompilerWrapper { }

/// <summary>
/// Sixty-eight bytes: helper handle at 4, errors at 12, warnings at 40.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 68)]
[NativeCppClass]
internal struct CLZManagementWrapper { }

/// <summary>
/// Holds a GCHandle as a 32-bit int; the tests expect it to read 0 after the handle is freed.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct ManagerHandle { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HelperHandle { }

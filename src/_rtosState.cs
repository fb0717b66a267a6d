/*
 * Opaque 80-byte native state block with no managed fields, used by pointer.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;



[StructLayout(LayoutKind.Sequential, Size = 80), NativeCppClass]
public struct _rtosState
{
}

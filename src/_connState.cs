/*
 * Opaque 88-byte native state block with no managed fields, used through pointers.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 88), NativeCppClass]
public struct _connState
{
}

/*
 * Mirrors native C++ object layouts so managed code can build and tear them down through pointers.
 * BasicString is a 28-byte string object: its helpers write the size at byte offset 16, the
 * capacity at byte offset 20 and a zero first character. NativeStringVector pairs a count with an
 * array of string pointers. NativeMarker and NativeHolder carry copy helpers that do nothing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace std
{
    /// <summary>
    /// The native object size is fixed at 28 bytes, and its fields are reached only by byte offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 28)]
    [DebugInfoInPDB]
    [MiscellaneousBits(0x40), NativeCppClass, UnsafeValueType]
    internal struct BasicString
    {
        internal const int SizeOffset = 16;
        internal const int CapacityOffset = 20;

        /// <summary>
        /// Puts target into the empty state (capacity 7, size 0, first character 0) before Assign
        /// copies from source starting at position 0.
        /// </summary>
        [SpecialName]
        public unsafe static void ConstructCopy(BasicString* target, BasicString* source)
        {
            *(int*)((byte*)target + CapacityOffset) = 7;
            *(int*)((byte*)target + SizeOffset) = 0;
            *(short*)target = 0;
            NativeModule.Assign(target, source, 0u, uint.MaxValue);
        }

        [SpecialName]
        public unsafe static void DestroyValue(BasicString* target)
        {
            // A capacity of 8 or more means the first int is treated as a pointer and freed; at 7
            // nothing is freed. The empty state is then restored as in ConstructCopy.
            if (8u <= (uint)(*(int*)((byte*)target + CapacityOffset)))
            {
                NativeModule.delete(*(int*)target);
            }
            *(int*)((byte*)target + CapacityOffset) = 7;
            *(int*)((byte*)target + SizeOffset) = 0;
            *(short*)target = 0;
        }
    }

    /// <summary>
    /// A list of native UTF-16 strings: items points at count string pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [MiscellaneousBits(0x40), DebugInfoInPDB, NativeCppClass, UnsafeValueType]
    internal unsafe struct NativeStringVector
    {
        /// <summary>
        /// Number of entries in items.
        /// </summary>
        public int count;
        public char** items;
    }

    [MiscellaneousBits(0x40), DebugInfoInPDB, NativeCppClass]
    internal struct NativeMarker
    {
        /// <summary>
        /// Has no fields to copy, so the body is empty.
        /// </summary>
        [SpecialName]
        public unsafe static void CopyFromMarker(NativeMarker* target, NativeMarker* source)
        {
        }
    }

    [MiscellaneousBits(0x40), NativeCppClass, DebugInfoInPDB]
    internal struct NativeHolder
    {
        /// <summary>
        /// Has no fields to copy, so the body is empty.
        /// </summary>
        [SpecialName]
        public unsafe static void CopyFromHolder(NativeHolder* target, NativeHolder* source)
        {
        }
    }
}

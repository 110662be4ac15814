/*
 * Mirrors a 16-byte native exception pointer whose copy and destroy operations forward to the libc
 * bindings __ExceptionPtrCopy and __ExceptionPtrDestroy in Module1.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct exception_ptr
    {
        private long data;

        [SpecialName]
        public unsafe static void Copy(exception_ptr* destination, exception_ptr* source)
        {
            Module1.__ExceptionPtrCopy(destination, source);
        }

        [SpecialName]
        public unsafe static void Destroy(exception_ptr* target)
        {
            Module1.__ExceptionPtrDestroy(target);
        }
    }
}

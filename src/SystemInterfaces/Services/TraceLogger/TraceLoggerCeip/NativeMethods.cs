/*
 * Declares the native IsUDCEnabled entry point in niceiplib.dll, called with the cdecl convention
 * and returning a 32-bit integer.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.Skyline.TraceLogger
{
    internal static class NativeMethods
    {
        internal const string _libraryName = "niceiplib.dll";

        [DllImport(_libraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "IsUDCEnabled")]
        internal static extern Int32 IsUDCEnabled();
    }
}

/*
 * Turns a SecureString into an ordinary managed string by copying it to unmanaged memory as UTF-16
 * and reading that back.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Common
{
    public static class SecureStringConverter
    {
        /// <summary>
        /// The unmanaged copy is zeroed and freed before returning.
        /// </summary>
        public static string SecureStringToString(SecureString value)
        {
            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                // Runs whether or not the read succeeds, so the unmanaged buffer is released
                // either way.
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}

/*
 * Splits a raw command-line string into arguments using the shell's CommandLineToArgvW. The native
 * pointer array is copied into managed strings, and the native block is then released with
 * LocalFree.
 */
using System;

using System.Runtime.InteropServices;
using System.Security;
using System.ComponentModel;

namespace Microsoft.Shell
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numberOfArgs = 0;
                argv = CommandLineToArgvW(cmdLine, out numberOfArgs);
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                var args = new string[numberOfArgs];
                for (int i = 0; i < numberOfArgs; i++)
                {
                    // argv points to an array of string pointers, so element i is read at offset i
                    // times the pointer size. For example, i = 2 on a 64-bit process reads offset
                    // 16.
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    args[i] = Marshal.PtrToStringUni(currArg);
                }

                return args;
            }
            finally
            {
                // This runs after a return or a throw, so the native block is freed once all
                // strings are copied into managed memory.
                LocalFree(argv);
            }
        }
    }
}

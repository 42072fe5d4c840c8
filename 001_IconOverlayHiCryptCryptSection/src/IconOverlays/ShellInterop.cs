using System.Runtime.InteropServices;
using System;

namespace IconOverlays {
    // Had to add class because SHChangeNotify is not provided by any .NET assembly.
    public sealed class ShellInterop {
        /// <summary>
        /// The private constructor blocks instances; the class only carries the static shell32
        /// import.
        /// </summary>
        private ShellInterop() {
        }

        /// <summary>
        /// The call returns nothing, so a failure is never reported back to the caller.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = false, CharSet = CharSet.Auto, 
            CallingConvention = CallingConvention.Winapi)]
        public static extern void SHChangeNotify(
            [In] Int32 eventID,
            [In] UInt32 flags,
            [In] IntPtr item1,
            [In] IntPtr item2);
    }
}

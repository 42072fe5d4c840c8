/*
 * Declares the shell's overlay-handler COM interface, which IconOverlayBase implements and
 * Explorer calls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IconOverlays {
    /// <summary>
    /// The shell interface implemented by icon overlay handlers.
    /// </summary>
    [ComImport]
    [ComVisible(false)]
    [Guid("0C6C4200-C589-11D0-999A-00C04FD655E1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellIconOverlayIdentifier {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing; S_OK marks the item and
        /// S_FALSE does not.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)] string path, uint attributes);

        /// <summary>
        /// The buffer size counts characters, not bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetOverlayInfo(IntPtr iconFileBuffer, Int32 iconFileBufferSize,
            out Int32 iconIndex, out UInt32 flags);

        /// <summary>
        /// A lower value means a higher priority.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetPriority(out Int32 priority);
    }
}

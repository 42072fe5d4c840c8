using System;
using System.Runtime;
using System.Runtime.InteropServices;
using IconOverlays;
using System.IO;
using Microsoft.Win32;

namespace IconOverlayHiCryptCryptSection {
    // GUID:{20bfd214-199e-4df7-9286-9494f2acddbb}
    [ComVisible(true)]
    [Guid("20bfd214-199e-4df7-9286-9494f2acddbb")]
    public class AIconOverlayHiCryptCryptSection : IconOverlayBase {
        /// <summary>
        /// Called to check if the specified path matches the criterium for this overlay.
        /// </summary>
        /// <param name="path">Real path to object.</param>
        /// <returns>Method has to verify if the object is conform to the criterium 
        /// of this overlay.</returns>
        protected override bool VerifyObject(string path) {
            // This matches only the protected state. The three handlers each test a different
            // state, so at most one of them marks a given drive root, but each one runs its own
            // scan of that root.
            if(Utils.GetNetworkDriveState(path) == Utils.DRIVE_STATE.ProtectedHiCrypt_NetworkDrive)
                return true;
            return false;
        }

        /// <summary>
        /// This function is called to get the icon overlay.
        /// </summary>
        protected override string OverlayIconFilePath {
            get {
                // This gives the lowercased assembly directory plus SecureIcon.ico.
                return Path.Combine(base.OverlayIconFilePath, "SecureIcon.ico");
            }
        }
    }
}

using System;
using System.Runtime;
using System.Runtime.InteropServices;
using IconOverlays;
using System.IO;
using Microsoft.Win32;

namespace IconOverlayHiCryptCryptSection {
    [ComVisible(true)]
    [Guid("50524DC6-ACEF-470E-8100-580BD4FA3845")]
    public class AIconOverlayHiCryptCryptSectionBroken : IconOverlayBase {
        /// <summary>
        /// Called to check if the specified path matches the criterium for this overlay.
        /// </summary>
        /// <param name="path">Real path to object.</param>
        /// <returns>Method has to verify if the object is conform to the criterium 
        /// of this overlay.</returns>
        protected override bool VerifyObject(string path) {
            // This is true only when the marker file is present and no key file is found. A root
            // holding both files gets the protected overlay instead.
            if (Utils.GetNetworkDriveState(path) == Utils.DRIVE_STATE.BrokenHiCrypt_NetworkDrive)
                return true;
            return false;
        }

        /// <summary>
        /// This function is called to get the icon overlay.
        /// </summary>
        protected override string OverlayIconFilePath {
            get {
                // BrokenIcon.ico is expected next to the DLL.
                return Path.Combine(base.OverlayIconFilePath, "BrokenIcon.ico");
            }
        }
    }
}

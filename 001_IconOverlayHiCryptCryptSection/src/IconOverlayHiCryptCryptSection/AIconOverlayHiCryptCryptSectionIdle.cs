using System;
using System.Runtime;
using System.Runtime.InteropServices;
using IconOverlays;
using System.IO;
using Microsoft.Win32;

namespace IconOverlayHiCryptCryptSection {
    [ComVisible(true)]
    [Guid("56629FC2-C1DB-451A-8F05-04CD69EA772E")]
    public class AIconOverlayHiCryptCryptSectionIdle : IconOverlayBase {
        /// <summary>
        /// Called to check if the specified path matches the criterium for this overlay.
        /// </summary>
        /// <param name="path">Real path to object.</param>
        /// <returns>Method has to verify if the object is conform to the criterium 
        /// of this overlay.</returns>
        protected override bool VerifyObject(string path) {
            // The idle state is produced only when querying the drive raised the IOException that
            // GetNetworkDriveState checks for and no broken setup was found.
            if (Utils.GetNetworkDriveState(path) == Utils.DRIVE_STATE.IdleHiCrypt_NetworkDrive)
                return true;
            return false;
        }

        /// <summary>
        /// This function is called to get the icon overlay.
        /// </summary>
        protected override string OverlayIconFilePath {
            get {
                // IdleIcon.ico is expected next to the DLL.
                return Path.Combine(base.OverlayIconFilePath, "IdleIcon.ico");
            }
        }
    }
}

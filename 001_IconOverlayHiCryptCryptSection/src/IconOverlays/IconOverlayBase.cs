using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Reflection;

namespace IconOverlays {
    // class GUID : {88b0d1eb-5ff4-41eb-a2db-6aebad1fe8fd}
    [ComVisible(false)]
    [Guid("88b0d1eb-5ff4-41eb-a2db-6aebad1fe8fd")]
    public abstract class IconOverlayBase : IShellIconOverlayIdentifier {
        #region Verify abstract

        /// <summary>
        /// This function is called to check if the current object should be marked with the current
        /// overlay.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        protected abstract bool VerifyObject(string path);
        #endregion

        #region Optional overrideable properties
        /// <summary>
        /// This returns the path used for the overlay icon.
        /// Default: returns the directory of this dll; derived classes append the icon file name.
        /// </summary>
        protected virtual string OverlayIconFilePath {
            // The directory of this DLL, lowercased. Derived classes append an icon file name, so
            // the .ico files must sit beside the assembly.
            get {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location.
                    ToLowerInvariant());
            }
        }

        /// <summary>
        /// Gets an indication of the priority of this handler.
        /// This is an optional property.
        /// Default: 0 = highest priority.
        /// </summary>
        protected virtual int Priority {
            // When several handlers mark the same item, lower values win. Every handler here
            // reports 0.
            get {
                return 0;
            }
        }
        #endregion
        /// <summary>
        /// IsMemberOf determines if a specified file or folder should be marked with the overlay
        /// provided by this icon overlay handler.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public int IsMemberOf(string path, uint attributes) {
            // No exception may escape back into Explorer, so any failure in VerifyObject is
            // reported as E_FAIL.
            try {
                // verify object
                if (VerifyObject(path)) {
                    // S_OK shows the overlay; S_FALSE leaves the item unmarked.
                    return (int)HRESULT.S_OK;
                }
                return (int)HRESULT.S_FALSE;
            } catch {
                // Use E_FAIL to indicate that the item should not be marked with the handler's
                // icon overlay.
                return unchecked((int)HRESULT.E_FAIL);
            }
        }

        /// <summary>
        /// GetOverlayInfo is called to retrieve the full path to the file containing the icon and
        /// the index within the file that contains the appropriate icon image. 
        /// </summary>
        /// <param name="iconFileBuffer"></param>
        /// <param name="iconFileBufferSize"></param>
        /// <param name="iconIndex"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public int GetOverlayInfo(IntPtr iconFileBuffer, Int32 iconFileBufferSize,
            out Int32 iconIndex, out UInt32 flags) {
            // Get the icon location path from a virtual function
            string sPath = this.OverlayIconFilePath;
            // The path is written as UTF-16 bytes, and iconFileBufferSize counts characters. For
            // example, a 20-character path gives 40 bytes plus 2 for the terminator, and it is
            // copied only when those 21 characters fit. Otherwise the buffer is left untouched.
            byte[] pathArray = Encoding.Unicode.GetBytes(sPath);

            // Copy in the bytes
            if ((pathArray.Length + 2) / 2 <= iconFileBufferSize) {
                // Copy the bytes
                for (int i = 0; i < pathArray.Length; i++) {
                    Marshal.WriteByte(iconFileBuffer, i, pathArray[i]);
                }

                // Terminating null
                Marshal.WriteByte(iconFileBuffer, pathArray.Length, 0);
                // The two zero bytes together form one UTF-16 null character.
                Marshal.WriteByte(iconFileBuffer, pathArray.Length + 1, 0);
            }

            // Set the icon index.  0 = default overlay icon index
            iconIndex = 0;

            // Set the flags using flag code
            flags = (uint)HFLAGS.ISIOI_ICONFILE | (uint)HFLAGS.ISIOI_ICONINDEX;

            return (int)HRESULT.S_OK;
        }

        /// <summary>
        /// GetPriority allows the handler to return an indication of its relative priority so that
        /// Explorer can determine which handler gets preference in the event that multiple handlers
        /// attempt to mark the object with different icon overlays.
        /// Priority 0 is highest!
        /// </summary>
        /// <param name="priority"></param>
        /// <returns></returns>
        public int GetPriority(out Int32 priority) {
            priority = this.Priority;
            return (int)HRESULT.S_OK;
        }

        #region Handler registration and uninstallation

        /// <summary>
        /// Called when registered, simply registers the GUID in the registry.
        /// </summary>
        [ComRegisterFunction]
        public static void Register(Type t) {
            // This needs write access to HKEY_LOCAL_MACHINE. The subkey is named after the class,
            // so renaming the class moves the registry entry, and Unregister relies on the same
            // name.
            RegistryKey rk = Registry.LocalMachine.CreateSubKey(STRING_REG_PATH_OVERLAYIDENTIFIERS 
                + t.Name);
            // The unnamed default value holds the class GUID in braces and upper case.
            rk.SetValue(string.Empty, t.GUID.ToString("B").ToUpper());
            rk.Close();
            // SHCNE_ASSOCCHANGED asks the shell to refresh its cached icons so the new
            // registration takes effect.
            ShellInterop.SHChangeNotify(0x8000000, // SHCNE_ASSOCCHANGED
                0, 
                IntPtr.Zero,
                IntPtr.Zero);
        }


        /// <summary>
        /// Called when unregistered.
        /// </summary>
        [ComUnregisterFunction]
        public static void Unregister(Type t) {
            // The single-argument DeleteSubKeyTree throws ArgumentException when the subkey does
            // not exist, so unregistering twice fails.
            Registry.LocalMachine.DeleteSubKeyTree(STRING_REG_PATH_OVERLAYIDENTIFIERS + t.Name);
            ShellInterop.SHChangeNotify(0x8000000, // SHCNE_ASSOCCHANGED
                0, 
                IntPtr.Zero,
                IntPtr.Zero);
        }
        #endregion

        #region Native enums
        /// <summary>
        /// Flags returned by GetOverlayInfo
        /// </summary>
        [Flags]
        public enum HFLAGS : uint {
            /// <summary>
            /// GetOverlayInfo sets both flags, so the shell uses the returned file path and the
            /// icon index.
            /// </summary>
            ISIOI_ICONFILE = 0x00000001,
            ISIOI_ICONINDEX = 0x00000002,
        }

        /// <summary>
        /// COM result codes
        /// </summary>
        [Flags]
        public enum HRESULT : uint {
            /// <summary>
            /// These are the standard COM codes, kept as uint. Values at or above 0x80000000 need
            /// an unchecked cast to fit the int return type.
            /// </summary>
            S_OK = 0x00000000,
            S_FALSE = 0x00000001,
            E_ABORT = 0x80004004,
            E_ACCESSDENIED = 0x80070005,
            E_FAIL = 0x80004005,
            E_HANDLE = 0x80070006,
            E_INVALIDARG = 0x80070057,
            E_NOINTERFACE = 0x80004002,
            E_OUTOFMEMORY = 0x8007000E,
            E_POINTER = 0x80004003,
            E_UNEXPECTED = 0x8000FFFF,
        }

        /// <summary>
        /// Status values of an object.
        /// </summary>
        public enum PFSTATUS {
            SYNCING = 0,
            OK,
            LOCKED,
            UNLOCKED,
            CLOUD,
            SHORTCUT,
            NULL,
        }

        #endregion
        /// <summary>
        /// This path is relative to HKEY_LOCAL_MACHINE. The trailing backslash lets the class name
        /// be appended directly.
        /// </summary>
        private const string STRING_REG_PATH_OVERLAYIDENTIFIERS =
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\";
    }
}

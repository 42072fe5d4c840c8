/*
 * Classifies a network drive root for the overlay handlers by listing the files in the root and
 * looking for key-file and bf marker names. The key-file names come from a multi-string registry
 * value, which is reloaded into a shared list on each network check. One mutex stops that reload
 * from running on two threads at once, and another guards reads of the list against the reload's
 * clear-and-fill. If listing the root throws the one IOException code handled here, the markers
 * are probed directly through CreateFile, giving Broken or Idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using System.Security;
using System.Security.Permissions;
using System.IO;

namespace IconOverlayHiCryptCryptSection {
    class Utils {

        #region private Declarations
        [DllImport("shlwapi.dll")]
        private static extern bool PathIsNetworkPath(string pszPath);

        /// <summary>
        /// The probe methods below open files through this with a \\?\ prefix, and each returned
        /// handle is closed right after its IsInvalid check.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern SafeFileHandle CreateFile(
        string lpFileName,
        [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
        [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
        IntPtr lpSecurityAttributes,
        [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
        [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes,
        IntPtr hTemplateFile
        );
        #endregion

        #region List Stuff
        /// <summary>
        /// Each overlay class tests for exactly one of Protected, Broken or Idle, so the other
        /// values show none of those overlays.
        /// </summary>
        public enum DRIVE_STATE : int
        {
            No_NetworkDrive = 0,
            Normal_NetworkDrive = 1,
            ProtectedHiCrypt_NetworkDrive = 2,
            BrokenHiCrypt_NetworkDrive = 3,
            IdleHiCrypt_NetworkDrive = 4,
            Unknown = 5
        }

        private const string KF_NAME = ".hicrypt.kf";
        /// <summary>
        /// This is the same name with a trailing space, and both spellings count as the default key
        /// file.
        /// </summary>
        private const string KF_NAME_OPT = ".hicrypt.kf ";
        private const string BF_NAME = "hicrypt.bf";
        private const string KF_REG_KEYNAME = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\HiCryptSvc\Parameters";
        private const string KF_REG_VALUENAME = "IniFileNames";
        /// <summary>
        /// The list is shared across threads and is read only while ACCESS_MUTEX is held. When it
        /// is empty, the registry gave no names and the default names above are used.
        /// </summary>
        private static System.Collections.Generic.List<String> KF_REG_NAMES = new System.Collections.Generic.List<string>();
        private static System.Threading.Mutex REFRESH_MUTEX = new System.Threading.Mutex();
        private static System.Threading.Mutex ACCESS_MUTEX = new System.Threading.Mutex();

        /// <summary>
        /// WaitOne(0) makes a second thread skip the reload instead of waiting for it, while the
        /// same thread can re-enter because Mutex is reentrant.
        /// </summary>
        private static void RefreshKFNameList()
        {
            if (!REFRESH_MUTEX.WaitOne(0))
            {
                return;
            }
            try
            {
                // The value is read before ACCESS_MUTEX is taken, so readers are not blocked
                // during registry access. A missing key or value yields null.
                object value = Registry.GetValue(KF_REG_KEYNAME, KF_REG_VALUENAME, null);
                ACCESS_MUTEX.WaitOne();
                try
                {
                    // The list is cleared first, so a null value or a failed string[] cast leaves
                    // it empty and the default names apply.
                    KF_REG_NAMES.Clear();
                    if (value != null)
                    {
                        KF_REG_NAMES.AddRange((string[])(value));
                    }
                }
                finally
                {
                    ACCESS_MUTEX.ReleaseMutex();
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                REFRESH_MUTEX.ReleaseMutex();
            }
        }
        #endregion
        public static DRIVE_STATE GetNetworkDriveState(string path)
        {
            try
            {
                // The first character is taken as the drive letter. An empty path throws here and
                // ends in Unknown through the general catch.
                DriveInfo d = new DriveInfo(path.Substring(0, 1));

                if (d.DriveType == DriveType.Network)
                {
                    RefreshKFNameList();
                    bool kf_present = false;
                    bool bf_present = false;
                    string rootPath = System.IO.Path.GetPathRoot(path);
                    // Only a drive root is classified: "Z:\" passes, while "Z:\docs" has the root
                    // "Z:\" and returns Unknown.
                    if (rootPath != path)
                    {
                        return DRIVE_STATE.Unknown;
                    }

                    DirectoryInfo dir = new DirectoryInfo(rootPath);
                    foreach (FileInfo file in dir.GetFiles())
                    {

                        ACCESS_MUTEX.WaitOne();
                        try
                        {
                            // Once registry names are loaded, only they count and the default
                            // names are not checked.
                            if (KF_REG_NAMES.Count == 0)
                            {
                                if (file.Name.Equals(KF_NAME) || file.Name.Equals(KF_NAME_OPT))
                                {
                                    kf_present = true;
                                }
                            }
                            else if (KF_REG_NAMES.Contains(file.Name))
                            {
                                kf_present = true;
                            }
                        }
                        finally
                        {
                            ACCESS_MUTEX.ReleaseMutex();
                        }

                        if (file.Name.Equals(BF_NAME))
                        {
                            bf_present = true;
                        }
                        // Once both markers are found, no later file can change the result.
                        if (kf_present && bf_present)
                        {
                            break;
                        }
                    }

                    // The key file wins: a root with both files is Protected, a root with only
                    // hicrypt.bf is Broken, and a root with neither is Normal.
                    if (kf_present)
                    {
                        return DRIVE_STATE.ProtectedHiCrypt_NetworkDrive;
                    }
                    if (!kf_present && bf_present)
                    {
                        return DRIVE_STATE.BrokenHiCrypt_NetworkDrive;
                    }
                    return DRIVE_STATE.Normal_NetworkDrive;

                }
                else
                {
                    return DRIVE_STATE.No_NetworkDrive;
                }
            }catch (IOException ioe)
            {
                // Only this HRESULT leads to direct probing; any other IOException gives Unknown.
                if (Marshal.GetHRForException(ioe) == -2147018894)//Networkpath but no Networkdrive.
                {
                    // This probe checks only the default key-file names, not the registry list.
                    // Broken needs the bf file without a key file, and every other combination,
                    // including both missing, is Idle.
                    if (!IsKFAvailable(System.IO.Path.GetPathRoot(path)) && IsBFAvailable(System.IO.Path.GetPathRoot(path)))
                    {
                        return DRIVE_STATE.BrokenHiCrypt_NetworkDrive;
                    }
                    else
                    {
                        return DRIVE_STATE.IdleHiCrypt_NetworkDrive;
                    }
                }
                return DRIVE_STATE.Unknown;
            }
            catch (Exception)
            {
                return DRIVE_STATE.Unknown;
            }
        }

        /// <summary>
        /// Tries KF_NAME and then KF_NAME_OPT under the root, returning true if either opens for
        /// read.
        /// </summary>
        private static bool IsKFAvailable(string path)
        {
            SafeFileHandle handle;
            // The root already ends with its separator, so for "Z:\" this opens
            // \\?\Z:\.hicrypt.kf.
            handle = CreateFile(@"\\?\" + path + KF_NAME, FileAccess.Read, FileShare.Read, System.IntPtr.Zero, FileMode.Open, FileAttributes.Normal, System.IntPtr.Zero);
            if (handle.IsInvalid)
            {
                handle.Close();
                handle = CreateFile(@"\\?\" + path + KF_NAME_OPT, FileAccess.Read, FileShare.Read, System.IntPtr.Zero, FileMode.Open, FileAttributes.Normal, System.IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    handle.Close();
                    return false;
                }
                else
                {
                    handle.Close();
                    return true;
                }
            }
            else
            {
                handle.Close();
                return true;
            }
        }

        /// <summary>
        /// Runs the same open-and-close probe for BF_NAME alone.
        /// </summary>
        private static bool IsBFAvailable(string path)
        {
            SafeFileHandle handle;
            handle = CreateFile(@"\\?\" + path + BF_NAME, FileAccess.Read, FileShare.Read, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                handle.Close();
                return false;
            }
            else
            {
                handle.Close();
                return true;
            }
        }
    }
}

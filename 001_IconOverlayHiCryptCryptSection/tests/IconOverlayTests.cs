/*
 * Tests the three overlay handlers through their COM interface. IsMemberOf must answer 1 for a
 * local folder and for an empty path. GetOverlayInfo must give the handler's icon path beside the
 * assembly, with its terminator, and must leave a buffer too small for it untouched. Register must
 * write the braced upper-case CLSID under the handler's key, and Unregister must remove that key.
 * A further test calls a private reload method on two threads in turn, through reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using IconOverlays;
using IconOverlayHiCryptCryptSection;
using Microsoft.Win32;
using Xunit;

namespace IconOverlayHiCryptCryptSection.Tests {
    public class IconOverlayTests {
        private const string KEY_PATH =
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\";

        /// <summary>
        /// Every handler class the theories run against, one case per type.
        /// </summary>
        public static TheoryData<Type> Handlers => new TheoryData<Type> {
            typeof(AIconOverlayHiCryptCryptSection),
            typeof(AIconOverlayHiCryptCryptSectionBroken),
            typeof(AIconOverlayHiCryptCryptSectionIdle),
        };

        private static IShellIconOverlayIdentifier Create(Type t) {
            return (IShellIconOverlayIdentifier)Activator.CreateInstance(t);
        }

        [Theory]
        [MemberData(nameof(Handlers))]
        public void IsMemberOfLeavesPathsOffANetworkDriveUnmarked(Type t) {
            IShellIconOverlayIdentifier handler = Create(t);

            // 1 is S_FALSE, the COM answer for "not a member". The temp folder and the empty
            // string must both get it.
            Assert.Equal(1, handler.IsMemberOf(Path.GetTempPath(), 0));
            Assert.Equal(1, handler.IsMemberOf(string.Empty, 0));
        }

        [Theory]
        [InlineData(typeof(AIconOverlayHiCryptCryptSection), "SecureIcon.ico")]
        [InlineData(typeof(AIconOverlayHiCryptCryptSectionBroken), "BrokenIcon.ico")]
        [InlineData(typeof(AIconOverlayHiCryptCryptSectionIdle), "IdleIcon.ico")]
        public void GetOverlayInfoGivesTheIconBesideTheAssembly(Type t, string icon) {
            IShellIconOverlayIdentifier handler = Create(t);
            string folder = Path.GetDirectoryName(typeof(IconOverlayTests).Assembly.Location);
            // Only the folder is lowered. The icon's file name keeps its case, so the handler's
            // path is compared in that form.
            string expected = Path.Combine(folder.ToLowerInvariant(), icon);
            // The size counts UTF-16 characters: the path and its terminator must fit.
            int size = expected.Length + 1;
            // Two bytes per UTF-16 character. Each byte is then set to 0xAA, so any byte the
            // handler does not write stays visible.
            IntPtr buffer = Marshal.AllocHGlobal(size * 2);
            try {
                for (int i = 0; i < size * 2; i++) {
                    Marshal.WriteByte(buffer, i, 0xAA);
                }

                Assert.Equal(0, handler.GetOverlayInfo(buffer, size, out int index, out uint flags));
                Assert.Equal(expected, Marshal.PtrToStringUni(buffer));
                // The terminator must sit at byte offset expected.Length * 2, the last slot of the
                // buffer.
                Assert.Equal(0, Marshal.ReadInt16(buffer, expected.Length * 2));
                Assert.Equal(0, index);
                Assert.Equal((uint)(IconOverlayBase.HFLAGS.ISIOI_ICONFILE | IconOverlayBase.HFLAGS.ISIOI_ICONINDEX), flags);
                // The existence check uses the folder as the loader reports it, not the lowered
                // form.
                Assert.True(File.Exists(Path.Combine(folder, icon)));

                // A buffer with no room for the terminator stays as it was.
                Marshal.WriteByte(buffer, 0, 0xAA);
                // The size is one character short of path plus terminator. The call still returns
                // 0 (S_OK) but must not write, and the byte reset to 0xAA just above proves that.
                Assert.Equal(0, handler.GetOverlayInfo(buffer, size - 1, out index, out flags));
                Assert.Equal(0xAA, Marshal.ReadByte(buffer, 0));

                Assert.Equal(0, handler.GetPriority(out int priority));
                // Every handler reports priority 0.
                Assert.Equal(0, priority);
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Theory]
        [MemberData(nameof(Handlers))]
        public void RegisterWritesTheClassGuidAndUnregisterRemovesIt(Type t) {
            try {
                IconOverlayBase.Register(t);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY_PATH + t.Name)) {
                    // The key's default value is the class GUID in upper case, wrapped in braces,
                    // for example "{0A1B…}".
                    Assert.Equal("{" + t.GUID.ToString().ToUpperInvariant() + "}", key.GetValue(string.Empty));
                }
            } finally {
                // Unregister runs in finally so a failed assertion does not leave the key behind
                // in HKLM.
                IconOverlayBase.Unregister(t);
            }

            Assert.Null(Registry.LocalMachine.OpenSubKey(KEY_PATH + t.Name));
            // Once the key is gone, a second Unregister throws ArgumentException.
            Assert.Throws<ArgumentException>(() => IconOverlayBase.Unregister(t));
        }

        [Fact]
        public void KeyFileNamesReloadOnAnotherThreadAfterTheFirstThreadEnds() {
            // Only a network drive reaches the reload, and Mono has none here, so it is called directly.
            MethodInfo refresh = typeof(AIconOverlayHiCryptCryptSection).Assembly
                .GetType("IconOverlayHiCryptCryptSection.Utils")
                .GetMethod("RefreshKFNameList", BindingFlags.NonPublic | BindingFlags.Static);
            // The first call runs on its own thread, and Join makes sure that thread has ended
            // before the second call on the test thread.
            Thread first = new Thread(() => refresh.Invoke(null, null));
            first.Start();
            first.Join();

            // A lock the first thread kept would now be abandoned, and this wait would throw.
            refresh.Invoke(null, null);
        }
    }
}

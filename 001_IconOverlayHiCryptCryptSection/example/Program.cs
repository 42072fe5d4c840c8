/*
 * Stands in for the two hosts of the overlay handlers. It gathers every exported, non-abstract,
 * COM-visible class of the handler assembly that implements IShellIconOverlayIdentifier. With
 * "register" or "unregister" it calls each class's marked static registration function as regasm
 * would, then prints the default value of the class's key under ShellIconOverlayIdentifiers. Any
 * other arguments are taken as paths: each handler is created as Explorer would create it, and its
 * priority, overlay icon and answer for each path are printed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using IconOverlays;
using IconOverlayHiCryptCryptSection;
using Microsoft.Win32;

namespace IconOverlayExample {
    /// <summary>
    /// Does the host's part for the overlay handlers: regasm's registration calls, and Explorer's
    /// calls on each handler.
    /// </summary>
    class Program {
        /// <summary>
        /// The registry key under HKLM where each handler's subkey, named after its class, is
        /// expected after registration.
        /// </summary>
        private const string KEY_PATH =
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\";
        /// <summary>
        /// Capacity in UTF-16 characters of the buffer passed to GetOverlayInfo. The allocation
        /// below doubles it to get bytes.
        /// </summary>
        private const int MAX_PATH = 260;

        static int Main(string[] args) {
            // With no arguments there is neither a mode nor a path, so the program prints usage
            // and exits with 2.
            if (args.Length == 0) {
                Console.Error.WriteLine("usage: IconOverlayExample.exe register | unregister | PATH...");
                return 2;
            }
            // regasm registers the COM-visible classes; Explorer creates them by their CLSID.
            Type[] handlers = typeof(AIconOverlayHiCryptCryptSection).Assembly.GetExportedTypes()
                .Where(t => !t.IsAbstract && typeof(IShellIconOverlayIdentifier).IsAssignableFrom(t)
                    && Attribute.GetCustomAttribute(t, typeof(ComVisibleAttribute)) is ComVisibleAttribute v && v.Value)
                .ToArray();

            // Only a lone "register" or "unregister" selects registration. "register x" is read as
            // two paths.
            if (args.Length == 1 && (args[0] == "register" || args[0] == "unregister")) {
                Type attribute = args[0] == "register" ? typeof(ComRegisterFunctionAttribute)
                    : typeof(ComUnregisterFunctionAttribute);
                foreach (Type t in handlers) {
                    // As regasm does: the static method marked with the attribute, found on the
                    // class or a base class, is called with the class.
                    MethodInfo function = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Static | BindingFlags.FlattenHierarchy)
                        .First(m => m.IsDefined(attribute, false));
                    try {
                        // The function is static, so the target is null. It receives the class's
                        // Type, and a base-class function therefore learns which handler to
                        // register. First throws when no static method carries the attribute.
                        function.Invoke(null, new object[] { t });
                    } catch (TargetInvocationException e) {
                        // regasm, too, stops and reports what the registration function threw.
                        Console.Error.WriteLine(t.Name + ": " + e.InnerException.Message);
                        return 1;
                    }
                    // OpenSubKey gives null when the key is absent, such as after unregistering,
                    // and this prints "(no key)".
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY_PATH + t.Name)) {
                        Console.WriteLine("HKLM\\" + KEY_PATH + t.Name + ": " +
                            (key == null ? "(no key)" : key.GetValue(string.Empty)));
                    }
                }
                return 0;
            }

            foreach (Type t in handlers) {
                // Each handler is created through its parameterless constructor, as Explorer would
                // create it by CLSID.
                IShellIconOverlayIdentifier handler = (IShellIconOverlayIdentifier)Activator.CreateInstance(t);
                handler.GetPriority(out int priority);
                Console.WriteLine(t.Name + ": priority " + priority);

                // 260 characters take 520 bytes. The buffer is unmanaged so the handler can write
                // through the raw pointer.
                IntPtr buffer = Marshal.AllocHGlobal(MAX_PATH * 2);
                try {
                    // An empty string is written first, so a handler that writes nothing prints an
                    // empty icon path instead of stray memory.
                    Marshal.WriteInt16(buffer, 0);
                    handler.GetOverlayInfo(buffer, MAX_PATH, out int index, out uint flags);
                    Console.WriteLine("  icon " + Marshal.PtrToStringUni(buffer) + ", index " + index +
                        ", flags " + (IconOverlayBase.HFLAGS)flags);
                } finally {
                    Marshal.FreeHGlobal(buffer);
                }

                foreach (string path in args) {
                    // The second argument, file attributes, is passed as 0 for every path.
                    int result = handler.IsMemberOf(path, 0);
                    // The cast goes through uint so a negative result keeps its bit pattern and
                    // converts to the unsigned HRESULT enum.
                    Console.WriteLine("  IsMemberOf(\"" + path + "\"): " + (IconOverlayBase.HRESULT)(uint)result);
                }
            }
            return 0;
        }
    }
}

/*
 * Command-line tool for the item framing format. "encode" turns each kind:name=value argument into
 * a typed item, collects them under an ItemVector named "root", frames the vector with
 * Item.ToByteStream and prints the frame as upper-case hex. "decode" converts a hex argument back
 * to bytes and has Item.FromByteStream read an ItemVector from it. It then prints the tree, one
 * line per item, with nested vectors indented. Unreadable input exits with 2, and a frame the
 * reader rejects exits with 1.
 */
using System;

namespace Obradex.Common.Items.Example
{
    /// <summary>
    /// Frames items given on the command line into a byte stream, printed as hex, and reads such a
    /// stream back.
    /// </summary>
    internal static class Program
    {
        private const string USAGE =
            "usage: encode kind:name=value ... (kind a, w, u, l, b or x) | decode HEX";

        private static int Main(string[] args)
        {
            if (args.Length >= 1 && args[0] == "encode")
            {
                // Each argument after "encode" becomes one direct child of this vector. "encode"
                // alone frames an empty vector.
                ItemVector root = new ItemVector("root");
                for (int i = 1; i < args.Length; i++)
                {
                    Item item = Parse(args[i]);
                    if (item == null)
                    {
                        Console.Error.WriteLine("cannot read the item '" + args[i] + "'");
                        Console.Error.WriteLine(USAGE);
                        return 2;
                    }
                    root.Add(item);
                }
                // Convert.ToHexString writes two upper-case digits per byte.
                Console.WriteLine(Convert.ToHexString(Item.ToByteStream(root)));
                return 0;
            }

            if (args.Length == 2 && args[0] == "decode")
            {
                // An odd number of digits or a non-hex character gives null, through FromHex.
                byte[] data = FromHex(args[1]);
                if (data == null)
                {
                    Console.Error.WriteLine("not a hex line: " + args[1]);
                    Console.Error.WriteLine(USAGE);
                    return 2;
                }
                // The whole array length is passed as the stream length. A null result means the
                // reader refused the frame or found no vector in it.
                ItemVector root = Item.FromByteStream<ItemVector>(data, data.Length);
                if (root == null)
                {
                    Console.Error.WriteLine("the frame was rejected: bad tag, length or checksum, or no vector inside");
                    return 1;
                }
                Print(root, string.Empty);
                return 0;
            }

            Console.Error.WriteLine(USAGE);
            return 2;
        }

        /// <summary>
        /// Reads one kind:name=value argument; null when it cannot be read.
        /// </summary>
        private static Item Parse(string argument)
        {
            // The kind must be the single character before a colon at index 1, and the '=' is
            // searched for only after that colon. For "u:count=5", colon is 1 and equals is 7, so
            // name is "count" and value is "5". For "a:=x" the name is empty.
            int colon = argument.IndexOf(':');
            int equals = argument.IndexOf('=', colon + 1);
            // With no colon, IndexOf gives -1 and the colon test rejects the argument. With no '='
            // after the colon, equals is -1.
            if (colon != 1 || equals < 0)
            {
                return null;
            }
            string name = argument.Substring(2, equals - 2);
            string value = argument.Substring(equals + 1);

            switch (argument[0])
            {
                case 'a':
                    return new ItemStringA(name, value);
                case 'w':
                    return new ItemStringW(name, value);
                case 'u':
                    // 'u' takes a 32-bit unsigned value, so "4294967296" fails to parse and the
                    // argument is refused.
                    return uint.TryParse(value, out uint ulongValue) ? new ItemUlong(name, ulongValue) : null;
                case 'l':
                    return ulong.TryParse(value, out ulong ulongLongValue) ? new ItemUlongLong(name, ulongLongValue) : null;
                case 'b':
                    // bool.TryParse takes "true" or "false" in any letter case, and nothing else.
                    return bool.TryParse(value, out bool booleanValue) ? new ItemBoolean(name, booleanValue) : null;
                case 'x':
                    // The value is itself hex. "x:name=" gives an empty buffer, since an empty hex
                    // string converts to an empty array.
                    byte[] buffer = FromHex(value);
                    return buffer == null ? null : new ItemBuffer(name, buffer);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Turns Convert.FromHexString's FormatException into null, so callers only need a null
        /// check.
        /// </summary>
        private static byte[] FromHex(string hex)
        {
            try
            {
                return Convert.FromHexString(hex);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Prints an item as its type, name and value, and a vector's items indented below it.
        /// </summary>
        private static void Print(Item item, string indent)
        {
            string value;
            switch (item)
            {
                // A vector prints its child count and then each child one level deeper, two spaces
                // more. It returns early so no "= value" line follows.
                case ItemVector vector:
                    Console.WriteLine(indent + item.GetType().Name + " " + item.Name + " (" + vector.Count + " items)");
                    foreach (Item child in vector)
                    {
                        Print(child, indent + "  ");
                    }
                    return;
                case ItemStringA stringA:
                    value = stringA.Value;
                    break;
                case ItemStringW stringW:
                    value = stringW.Value;
                    break;
                case ItemUlong ulongItem:
                    value = ulongItem.Value.ToString();
                    break;
                case ItemUlongLong ulongLongItem:
                    value = ulongLongItem.Value.ToString();
                    break;
                case ItemBoolean booleanItem:
                    value = booleanItem.Value ? "true" : "false";
                    break;
                case ItemBuffer bufferItem:
                    value = Convert.ToHexString(bufferItem.Value);
                    break;
                // Any other item type prints with an empty value.
                default:
                    value = string.Empty;
                    break;
            }
            Console.WriteLine(indent + item.GetType().Name + " " + item.Name + " = " + value);
        }
    }
}

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Obradex.Common.Items
{
    /// <summary>
    /// Item comes from a data base with all possible values inside the Obradex database and from which every item derives
    /// </summary>
    public abstract class Item : IDisposable
    {

        /// <summary>
        /// Type of name encoding that shall be used when converting back an forth from encoded and decoded names
        /// </summary>
        public static Encoding NameEncoding
        {
            // The encoding is shared by every item and defaults to ASCII on first read. Sender and
            // receiver must use the same one, or names decode differently.
            get
            {
                if (nameEncoding == null)
                {
                    NameEncoding = Encoding.ASCII;
                }

                return nameEncoding;
            }
            set
            {
                if (nameEncoding != value)
                {
                    nameEncoding = value;
                }
            }
        }


        private static Encoding nameEncoding;

        /// <summary>
        /// Name of the item in the Obradex database in textual form
        /// </summary>
        private string m_name;

        /// <summary>
        /// Numeric input instruction in the Obradex database
        /// </summary>
        private ITEM_VALUE_TYPE m_type;

        /// <summary>
        /// Reference to the parent item, either itself or a vector or a value
        /// </summary>
        private Item m_parent;

        /// <summary>
        /// Whether or not the item has already been disposed
        /// </summary>
        protected bool disposedValue;


        /// <summary>
        /// Name of the item in the Obradex database in textual form
        /// </summary>
        public string Name
        {
            get => m_name;

            set => m_name = value;
        }

        /// <summary>
        /// Numeric input instruction in the Obradex database
        /// </summary>
        public ITEM_VALUE_TYPE Type => m_type;

        /// <summary>
        /// Reference to the parent item, either itself or a vector or a value
        /// </summary>
        public Item Parent
        {
            get => m_parent;

            set => m_parent = value;
        }

        /// <summary>
        /// Constructs a base Obradex item with common properties and information
        /// </summary>
        /// <param name="name">Name of the item</param>
        /// <param name="type">Type of the item</param>
        public Item(string name, ITEM_VALUE_TYPE type = ITEM_VALUE_TYPE.None)
        {
            m_name = name;
            m_type = type;

            m_parent = null;
        }

        /// <summary>
        /// Item instance destructor
        /// </summary>
        ~Item()
        {
            // The finalizer passes false, so subclasses skip their wipe-on-dispose branch and only
            // the disposed flag gets set.
            Dispose(false);
        }

        /// <summary>
        /// Returns the item as to its byte-stream representation for deployment in serial communication
        /// </summary>
        /// <returns>Byte-stream</returns>
        public virtual byte[] ToByteStream()
        {
            // A terminator is appended and counted. A null name concatenates to just the
            // terminator, so it serializes as an empty name.
            byte[] itemName = NameEncoding.GetBytes(m_name + '\0');

            // The length prefix is a 4-byte int in host byte order and is written before the name.
            // For example, name "ab" becomes 3 name bytes, so the header is 1 + 4 + 3 = 8 bytes.
            byte[] intBytes = BitConverter.GetBytes(itemName.Length);

            byte[] byteStream = new byte[1 /*itemtype*/ +
                                         itemName.Length /*itemname*/ +
                                         intBytes.Length /*stringlength*/];

            // The type tag is a single byte, so the enum values must stay below 256.
            Buffer.SetByte(byteStream, 0, (byte)m_type);

            int offset = 1;
            Buffer.BlockCopy(intBytes, 0, byteStream, offset, intBytes.Length);
            offset += intBytes.Length;

            Buffer.BlockCopy(itemName, 0, byteStream, offset, itemName.Length);

            return byteStream;
        }

        public Item Clone()
        {
            return Copy(this);
        }

        /// <summary>
        /// Copies by writing a full framed packet and parsing it back. The result is null if
        /// parsing fails or the decoded item is not a T.
        /// </summary>
        public static T Copy<T> (T item) where T : Item
        {
            byte[] byteStream = ToByteStream(item);

            return FromByteStream<T>(byteStream, byteStream.Length);
         }

        /// <summary>
        /// The actual dispose method as of the IDisposable pattern
        /// </summary>
        /// <param name="disposing">Whether or not to dispose of unmaneged and managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag is set only here. Subclasses check it before calling base, so their wipe
            // runs at most once.
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        /// <summary>
        /// The dispose method as of the IDisposable pattern
        /// </summary>
        void IDisposable.Dispose()
        {
            // This is an explicit interface implementation, so callers must cast to IDisposable or
            // use a using block.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calculates the CRC32 for the given input data (buffer)
        /// </summary>
        /// <param name="data">Buffer of which to calculate the checksum for</param>
        /// <param name="dataLength">Length of the input data within the buffer</param>
        /// <returns>CRC32 value</returns>
        private static uint GetCRC32(byte[] data, uint dataLength)
        {
            // Any exception while computing, such as reading past the buffer, yields 0 instead of
            // propagating.
            try
            {
                // This is the standard reflected CRC-32: polynomial 0xEDB88320, start value all
                // ones, final inversion.
                uint crcValue = 0xFFFFFFFF;
                uint crcLength = dataLength;
                uint[] crcTable = new uint[256];
                uint polynomial = 0xEDB88320;
                uint crc;

                // The 256-entry table is rebuilt on every call.
                for (uint i = 0; i <= 255; i++)
                {
                    crc = i;
                    for (uint j = 8; j >= 1; j--)
                    {
                        if (Convert.ToBoolean(crc & 1))
                        {
                            // Masking, halving and masking again is a logical right shift by one
                            // bit.
                            crc = ((crc & 0xFFFFFFFE) / 2) & 0x7FFFFFFF;
                            crc ^= polynomial;
                        }
                        else
                        {
                            crc = ((crc & 0xFFFFFFFE) / 2) & 0x7FFFFFFF;
                        }
                    }
                    crcTable[i] = crc;
                }

                for (uint i = 0; i <= crcLength - 1; i++)
                {
                    uint lpos = ((crcValue & 0xFF) ^ data[i]);
                    // This equals a logical right shift by 8, dropping the byte just folded in.
                    crcValue = ((crcValue & 0xFFFFFF00) / 0x100) & 0xFFFFFF;
                    crcValue ^= crcTable[lpos];
                }

                return ~crcValue;

            }
            catch (Exception)
            {
                // A result of 0 cannot be told apart from a genuine checksum of 0.
                return 0;
            }

        }

        /// <summary>
        /// Returns the given item as byte-stream to which the Obradex start and end tags, aswell as the CRC32 value of the input item has been appended
        /// </summary>
        /// <param name="item">Item to return the encapsulated byte-stream for</param>
        /// <returns>Byte-stream of the given item output</returns>
        public static byte[] ToByteStream(Item item)
        {
            const string START_TAG = "SR";
            const string END_TAG = "BW";

            // The frame is "SR", a 4-byte payload length, the payload, a 4-byte CRC of the payload
            // only, then "BW". That is 12 bytes of overhead, so an 8-byte payload becomes 20
            // bytes.
            byte[] itemBuffer = item.ToByteStream();
            uint itemBufferLength = (uint)itemBuffer.Length;
            uint crc32 = GetCRC32(itemBuffer, itemBufferLength);
            ASCIIEncoding ascii = new ASCIIEncoding();

            byte[] startTag = ascii.GetBytes(START_TAG);
            byte[] endTag = ascii.GetBytes(END_TAG);

            // The length and CRC use host byte order, which the reader assumes as well.
            byte[] itemBufferLengthBytes = BitConverter.GetBytes(itemBufferLength);
            byte[] crc32Bytes = BitConverter.GetBytes(crc32);

            byte[] byteStream = new byte[startTag.Length +
                                         itemBufferLengthBytes.Length +
                                         itemBuffer.Length +
                                         crc32Bytes.Length +
                                         endTag.Length];
            int offset = 0;
            Buffer.BlockCopy(startTag, 0, byteStream, offset, startTag.Length);          // Copy start tag into stream
            offset += startTag.Length;

            Buffer.BlockCopy(itemBufferLengthBytes, 0, byteStream, offset, itemBufferLengthBytes.Length);   // Copy item buffer length into stream
            offset += itemBufferLengthBytes.Length;

            Buffer.BlockCopy(itemBuffer, 0, byteStream, offset, itemBuffer.Length);      // Copy actual item buffer into stream
            offset += itemBuffer.Length;
            // itemBuffer was freshly built by the item, so wiping it leaves the item and the
            // finished stream untouched.
            Array.Clear(itemBuffer, 0, itemBuffer.Length);
            Buffer.BlockCopy(crc32Bytes, 0, byteStream, offset, crc32Bytes.Length);      // Copy crc32 buffer into stream
            offset += crc32Bytes.Length;
            Buffer.BlockCopy(endTag, 0, byteStream, offset, endTag.Length);              // Copy end tag into stream

            return byteStream;
        }

        private static Item ExtractFromMemory(byte[] data, uint dataLength, ref uint dataOffset)
        {
            Item item = null;
            byte valueType = 0;
            ITEM_VALUE_TYPE _valueType;
            uint itemNameLength = 0;

            // Nested vectors recurse into this method, stop before the execution stack runs out
            try
            {
                // Returns null instead of throwing once the stack is too deep, which ends a nested
                // vector early.
                RuntimeHelpers.EnsureSufficientExecutionStack();
            }
            catch (InsufficientExecutionStackException)
            {
                return item;
            }

            // Check whether an input instruction fits in the buffer (therefore there could be more input) or not. return if vice versa
            if ((Marshal.SizeOf(valueType) + Marshal.SizeOf(itemNameLength)) > (dataLength - dataOffset))
            {
                return item;
            }

            // Extract input instruction from the byte-stream buffer
            _valueType = (ITEM_VALUE_TYPE)Buffer.GetByte(data, (int)dataOffset);
            // Every entry starts with a 1-byte type and a 4-byte name length, so at least 5 bytes
            // must remain.
            dataOffset += (uint)Marshal.SizeOf(valueType);
            // Extract item name length from the byte-stream buffer
            itemNameLength = BitConverter.ToUInt32(data, (int)dataOffset);
            // The name length includes the terminator, and only length - 1 bytes are decoded as
            // the name.
            dataOffset += (uint)Marshal.SizeOf(itemNameLength);

            // If the item name hasn't been extracted correctly return
            if (itemNameLength == 0 || itemNameLength > (dataLength - dataOffset))
            {
                // Zero is rejected because length - 1 would be negative when decoding.
                return item;
            }

            // Extract the item name from the decoded buffer
            string itemName = new string(Item.NameEncoding.GetChars(data, (int)dataOffset, (int)itemNameLength - 1));
            dataOffset += itemNameLength;

            uint ulongSize = 0;
            ulong ulonglongSize = 0;
            switch (_valueType)
            {
                // A None entry consumes its header and name but produces no item.
                case ITEM_VALUE_TYPE.None:
                    item = null;
                    break;
                // The value is a 4-byte unsigned integer read directly after the name.
                case ITEM_VALUE_TYPE.Ulong:
                    // Check whether an ulong value fits (at least) in the buffer to continue otherwise return
                    if (Marshal.SizeOf(ulongSize) > (dataLength - dataOffset))
                    {
                        item = null;
                    }
                    else
                    {
                        // Directly extract the item's value from the buffer (which is encoded into it) and create a correspondent input based on it
                        uint value = BitConverter.ToUInt32(data, (int)dataOffset);
                        dataOffset += (uint)Marshal.SizeOf(value);

                        item = new ItemUlong(itemName, value);
                    }
                    break;
                // The value is an 8-byte unsigned integer read directly after the name.
                case ITEM_VALUE_TYPE.UlongLong:
                    // Check whether an ulong value fits (at least) in the buffer to continue otherwise return
                    if (Marshal.SizeOf(ulonglongSize) > (dataLength - dataOffset))
                    {
                        item = null;
                    }
                    else
                    {
                        // Directly extract the item's value from the buffer (which is encoded into it) and create a correspondent input based on it
                        ulong value = BitConverter.ToUInt64(data, (int)dataOffset);
                        dataOffset += (uint)Marshal.SizeOf(value);

                        item = new ItemUlongLong(itemName, value);
                    }
                    break;
                // Layout is a 4-byte length that counts the terminator, then ASCII bytes. Always
                // decoded as ASCII, whatever NameEncoding is.
                case ITEM_VALUE_TYPE.StringA:
                    // Check whether at least an ulong fits for the subsequent extraction
                    if (Marshal.SizeOf(ulongSize) > (dataLength - dataOffset))
                    {
                        item = null;
                    }
                    else
                    {
                        // Extract the item's string length
                        uint stringALength = BitConverter.ToUInt32(data, (int)dataOffset);
                        dataOffset += (uint)Marshal.SizeOf(stringALength);
                        // Check whether the overall remaining space in the buffer is smaller than the actual string to subsequently extract
                        if (stringALength == 0 || stringALength > (dataLength - dataOffset))
                        {
                            item = null;
                        }
                        else
                        {
                            // Extract the item's value string
                            string value = new string(Encoding.ASCII.GetChars(data, (int)dataOffset, (int)stringALength - 1));
                            // The offset advances by the full length, terminator included, after
                            // length - 1 characters were decoded.
                            dataOffset += stringALength;

                            item = new ItemStringA(itemName, value);
                        }
                    }
                    break;
                // The UTF-16 terminator takes 2 bytes, so lengths below 2 are rejected and the
                // last 2 bytes are dropped when decoding.
                case ITEM_VALUE_TYPE.StringW:
                    // Check whether at least an ulong fits for the subsequent extraction
                    if (Marshal.SizeOf(ulongSize) > (dataLength - dataOffset))
                    {
                        item = null;
                    }
                    else
                    {
                        // Extract the item's string length
                        uint stringWLength = BitConverter.ToUInt32(data, (int)dataOffset);
                        dataOffset += (uint)Marshal.SizeOf(stringWLength);
                        // Check whether the overall remaining space in the buffer is smaller than the actual string to subsequently extract
                        if (stringWLength < 2 || stringWLength > (dataLength - dataOffset))
                        {
                            item = null;
                        }
                        else
                        {
                            // Extract the item's value string
                            string value = new UnicodeEncoding().GetString(data, (int)dataOffset, (int)stringWLength - 2);
                            dataOffset += stringWLength;

                            item = new ItemStringW(itemName, value);
                        }
                    }
                    break;
                case ITEM_VALUE_TYPE.Boolean:
                    if (Marshal.SizeOf(valueType) > (dataLength - dataOffset))
                    {
                        item = null;
                    }
                    else
                    {
                        var value = data[dataOffset];
                        dataOffset += (uint)Marshal.SizeOf(value);

                        // Only the byte value 1 reads as true; 0 and any other value read as
                        // false.
                        item = new ItemBoolean(itemName, value == 1);
                    }
                    break;
                // Layout is a 4-byte child count followed by the children back to back, each
                // parsed by recursion.
                case ITEM_VALUE_TYPE.Vector:
                    // Check whether at least an ulong fits for the subsequent extraction
                    if (Marshal.SizeOf(ulongSize) > (dataLength - dataOffset))
                    {
                        item = null;
                    }
                    else
                    {
                        // Since a vector can always contain copys of itself, this is a recursive operation
                        // However the data is extracted and passed into a new vector instance which is then passed via.
                        // the return value of this method

                        // Vector contains as much items as specified within the content header
                        uint vectorLength = BitConverter.ToUInt32(data, (int)dataOffset);
                        dataOffset += (uint)Marshal.SizeOf(vectorLength);

                        ItemVector vector = new ItemVector(itemName);
                        // The count comes from the data, so the loop also ends early when a child
                        // consumes nothing.
                        for (int i = 1; i <= vectorLength; ++i)
                        {
                            // Beginning at the specified offset, extract as much items into the vector as described within the input instruction
                            uint previousOffset = dataOffset;
                            Item childItem = ExtractFromMemory(data, dataLength, ref dataOffset);

                            // Stop once no further input could be consumed from the buffer
                            if (dataOffset == previousOffset)
                            {
                                // No progress means the buffer is exhausted or the header was
                                // short, so further iterations would read the same bytes.
                                break;
                            }

                            // A child that consumed bytes but yielded null, such as None or a
                            // truncated value, is skipped and parsing continues.
                            if (childItem != null)
                            {
                                vector.Add(childItem);
                            }

                        }

                        item = vector;
                    }
                    break;
                // Layout is a 4-byte length followed by raw bytes with no terminator. Length 0
                // gives an empty array.
                case ITEM_VALUE_TYPE.Buffer:
                    // Check whether at least an ulong size fits for the subsequent extraction
                    if (Marshal.SizeOf(ulongSize) > (dataLength - dataOffset))
                    {
                        item = null;
                    }
                    else
                    {
                        // Checking whether the specified buffer length would fit in the buffer to return otherwise.
                        uint length = BitConverter.ToUInt32(data, (int)dataOffset);
                        dataOffset += (uint)Marshal.SizeOf(length);

                        if (length > (dataLength - dataOffset))
                        {
                            // Rejected when the declared length exceeds the remaining bytes, so
                            // the copy never reads past dataLength.
                            item = null;
                        }
                        else
                        {
                            // Create a new buffer (byte-array) that holds the actual contained data
                            byte[] buffer = new byte[length];
                            // Directly extract the item's value from the buffer (which is encoded into it) and create a correspondent input based on it
                            Buffer.BlockCopy(data, (int)dataOffset, buffer, 0, (int)length);
                            dataOffset += length;
                            item = new ItemBuffer(itemName, buffer);
                        }
                    }
                    break;
                // Unknown tags return null after the header and name have already been consumed.
                default:
                    item = null;
                    break;
            }

            return item;
        }

        /// <summary>
        /// Returns null for any framing, size, tag or checksum failure, and also when the decoded
        /// item is not a T.
        /// </summary>
        public static T FromByteStream<T>(byte[] data, uint dataLength) where T : Item
        {
            const string START_TAG = "SR";
            const string END_TAG = "BW";

            uint startTagOffset = 0;
            uint endTagOffset = 0;
            uint bufferLength = 0;
            uint crc32 = 0;
            // "SR" plus the 4-byte length is 6 bytes, and the CRC plus "BW" is another 6.
            int startTagAndBufferLengthSize = START_TAG.Length + Marshal.SizeOf(bufferLength);
            int crc32AndEndTagSize = Marshal.SizeOf(crc32) + END_TAG.Length;

            ASCIIEncoding ascii = new ASCIIEncoding();

            // Check whether the input buffer's enclosed content size falls into the borders of the actual input buffer
            if (dataLength > data.Length)
            {
                // dataLength may be smaller than the array, and bytes past it are ignored.
                return default;
            }

            // If the specified size is less than the typical packet size
            if (dataLength < startTagAndBufferLengthSize)
            {
                // At least 6 bytes are needed before the start tag and length can be read.
                return default;
            }

            // Extract the start tag from the given raw input buffer
            string _startTag = new string(ascii.GetChars(data, (int)startTagOffset, START_TAG.Length));
            // If the extracted start tag doesn't match the input buffer -> return
            if (_startTag != START_TAG)
            {
                return default;
            }

            startTagOffset += (uint)START_TAG.Length;


            // Directly extract the content buffer's length from the raw input buffer
            bufferLength = BitConverter.ToUInt32(data, (int)startTagOffset);

            // The sum is computed as a long, since int plus uint, so a huge declared length cannot
            // wrap around and pass this check.
            if (dataLength < (startTagAndBufferLengthSize + bufferLength + crc32AndEndTagSize))
            {
                return default;
            }

            startTagOffset += (uint)Marshal.SizeOf(bufferLength);

            // Extract the CRC32 value from the raw input buffer
            endTagOffset = (uint)(startTagAndBufferLengthSize + bufferLength);
            // The CRC sits directly after the payload. Its offset is 6 + bufferLength.
            crc32 = BitConverter.ToUInt32(data, (int)endTagOffset);
            endTagOffset += (uint)Marshal.SizeOf(crc32);

            // Extract the end tag from the content buffer
            string _endTag = new string(ascii.GetChars(data, (int)endTagOffset, END_TAG.Length));
            // If the extracted end tag doesn't match the input buffer -> return
            if (_endTag != END_TAG)
            {
                return default;
            }

            // Retrieve the buffer size of the actual enclosed content buffer
            byte[] extractionBuffer = new byte[bufferLength];
            // Only the declared payload is checked and parsed. Anything after "BW" within
            // dataLength is ignored.
            Buffer.BlockCopy(data, (int)startTagOffset, extractionBuffer, 0, (int)bufferLength);
            // Calculate the checksum based upon the content buffer of the raw input buffer
            uint crcCheck = GetCRC32(extractionBuffer, bufferLength);
            // Checksums need to match otherwise it's either an error in generation time or transmission
            if (crc32 != crcCheck)
            {
                return default;
            }

            uint dataOffset = 0;
            // Bytes left in the payload after the first item are ignored.
            return ExtractFromMemory(extractionBuffer, bufferLength, ref dataOffset) as T;
        }

        public static T FromByteStream<T>(byte[] data, int dataLength) where T : Item
        {
            // A negative length yields null instead of wrapping to a large uint.
            if (dataLength < 0)
            {
                return default;
            }
            else
            {
                return FromByteStream<T>(data, (uint)dataLength);
            }

        }

        public enum ITEM_VALUE_TYPE
        {
            None = 0,
            StringA = 1,
            StringW = 2,
            Ulong = 3,
            UlongLong = 4,
            Buffer = 5,
            Vector = 6,
            Boolean = 7,
            Unknown = 8
        }

    }
}

using System;
using System.Text;

namespace Obradex.Common.Items
{
    /// <summary>
    /// Text is written as UTF-16 little-endian with a 2-byte terminator.
    /// </summary>
    public class ItemStringW : Item, IValueAssignable<string>
    {
        /// <summary>
        /// String of the string input item encapsulating a string value
        /// </summary>
        private string m_value;

        /// <summary>
        /// Initializes a new instance of the ItemStringW class with a given name and a value.
        /// </summary>
        /// <param name="name">Specifies the name of the input item.</param>
        /// <param name="value">Specifies the string value of the input item.</param>
        public ItemStringW(string name, string value) : base(name, ITEM_VALUE_TYPE.StringW)
        {
            // Null is accepted here. It serializes as just the terminator and reads back as an
            // empty string.
            m_value = value;
        }

        /// <summary>
        /// String of the wide string input item encapsulating a string value
        /// </summary>
        public string Value
        {
            get => m_value;

            set => m_value = value;
        }

        /// <summary>
        /// Returns the text input instance as a serialized byte-stream for transmission via. a communication interface
        /// </summary>
        /// <returns>
        /// Byte-stream of the underlying input instance and it's value
        /// </returns>
        public override byte[] ToByteStream()
        {
            byte[] baseBytes = base.ToByteStream();
            // For example, "hi" becomes 6 bytes (4 text + 2 terminator) with a prefix of 6.
            byte[] valueBytes = new UnicodeEncoding().GetBytes(m_value + '\0');
            byte[] intBytes = BitConverter.GetBytes(valueBytes.Length);

            byte[] byteStream = new byte[baseBytes.Length + intBytes.Length + valueBytes.Length];
            int offset = 0;
            Buffer.BlockCopy(baseBytes, 0, byteStream, offset, baseBytes.Length);
            offset += baseBytes.Length;
            Buffer.BlockCopy(intBytes, 0, byteStream, offset, intBytes.Length);
            offset += intBytes.Length;
            Buffer.BlockCopy(valueBytes, 0, byteStream, offset, valueBytes.Length);

            return byteStream;
        }

        /// <summary>
        /// The actual dispose method as of the IDisposable pattern
        /// </summary>
        /// <param name="disposing">Whether or not to dispose of unmaneged and managed resources</param>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    m_value = null;
                }
            }

            base.Dispose(disposing);

        }
    }
}

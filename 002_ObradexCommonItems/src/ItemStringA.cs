using System;
using System.Text;

namespace Obradex.Common.Items
{
    /// <summary>
    /// Text is always written as ASCII, regardless of NameEncoding.
    /// </summary>
    public class ItemStringA : Item, IValueAssignable<string>
    {
        /// <summary>
        /// String of the string input item encapsulating a string value
        /// </summary>
        private string m_value;

        /// <summary>
        /// Initializes a new instance of the ItemStringA class with a given name and a value.
        /// </summary>
        /// <param name="name">Specifies the name of the input item.</param>
        /// <param name="value">Specifies the string value of the input item.</param>
        public ItemStringA(string name, string value) : base(name, ITEM_VALUE_TYPE.StringA)
        {
            Value = value;
        }

        /// <summary>
        /// String of the string input item encapsulating a string value
        /// </summary>
        public string Value
        {
            get => m_value;

            set
            {
                // Null is rejected because serialization appends a terminator to the value.
                m_value = value ?? throw new ArgumentNullException("value");
            }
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
            // The terminator is counted in the prefix. For example, "hi" becomes 3 bytes with a
            // prefix of 3. Non-ASCII characters are written as '?'.
            byte[] valueBytes = Encoding.ASCII.GetBytes(Value + '\0');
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
            base.Dispose(disposing);
        }
    }
}

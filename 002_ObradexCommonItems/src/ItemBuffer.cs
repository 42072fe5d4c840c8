using System;

namespace Obradex.Common.Items
{
    /// <summary>
    /// Holds raw bytes serialized with a 4-byte length prefix and no terminator.
    /// </summary>
    public class ItemBuffer : Item, IValueAssignable<byte[]>
    {
        /// <summary>
        /// Actual byte buffer representing the content which is encapsulated in this object
        /// </summary>
        private byte[] m_value;

        /// <summary>
        /// Construcs a new Buffer instance with a given buffer which is encapsulated within this object's content
        /// </summary>
        /// <param name="name">Name of the input item</param>
        /// <param name="value">Actual byte buffer representing the content which is encapsulated in this object</param>
        public ItemBuffer(string name, byte[] value) : base(name, ITEM_VALUE_TYPE.Buffer)
        {
            Value = value;
        }

        /// <summary>
        /// Actual byte buffer representing the content which is encapsulated in this object
        /// </summary>
        public byte[] Value
        {
            get => m_value;

            set
            {
                // Null is rejected, so Length and serialization can rely on an array. The array
                // passed in is stored as is, not copied.
                m_value = value ?? throw new ArgumentNullException("value");
            }
        }

        /// <summary>
        /// Byte buffer length of the encapsulated byte buffer value
        /// </summary>
        public int Length
        {
            get => m_value.Length;
        }

        /// <summary>
        /// Returns the byte buffer instance as a serialized byte-stream for transmission via. a communication interface
        /// </summary>
        /// <returns>
        /// Byte-stream of the underlying input instance and it's value
        /// </returns>
        public override byte[] ToByteStream()
        {
            byte[] baseBytes = base.ToByteStream();
            // The length prefix is the 4-byte int array length in host byte order. For example, 3
            // bytes serialize as base + 4 + 3.
            byte[] lengthBytes = BitConverter.GetBytes(Length);

            byte[] byteStream = new byte[baseBytes.Length + lengthBytes.Length + Length];
            int offset = 0;
            Buffer.BlockCopy(baseBytes, 0, byteStream, offset, baseBytes.Length);
            offset += baseBytes.Length;
            Buffer.BlockCopy(lengthBytes, 0, byteStream, offset, lengthBytes.Length);
            offset += lengthBytes.Length;
            Buffer.BlockCopy(Value, 0, byteStream, offset, Length);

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
                    // This zeroes the stored array, which is the same array the caller passed in
                    // or read from Value.
                    Array.Clear(Value, 0, Length);
                }
            }

            base.Dispose(disposing);
        }
    }
}

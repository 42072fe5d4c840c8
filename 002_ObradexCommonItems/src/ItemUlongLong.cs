using System;

namespace Obradex.Common.Items
{
    /// <summary>
    /// Holds an 8-byte unsigned value, written in host byte order after the base header.
    /// </summary>
    public class ItemUlongLong : Item, IValueAssignable<ulong>
    {
        /// <summary>
        /// Internal unsigned 64-bit value which is encapsulated and hold in this object
        /// </summary>
        private ulong m_value;

        /// <summary>
        /// Initializes a new instance of the ItemUlongLong class with a given name and a value.
        /// </summary>
        /// <param name="name">Specifies the name of the input item.</param>
        /// <param name="value">Specifies the unsigned integer value of the input item.</param>
        public ItemUlongLong(string name, ulong value) : base(name, ITEM_VALUE_TYPE.UlongLong)
        {
            Value = value;
        }

        /// <summary>
        /// Represents the unsigned 64-bit integer value which is encapsulated and hold in this object
        /// </summary>
        public ulong Value
        {
            get => m_value;

            set => m_value = value;
        }

        /// <summary>
        /// Returns the unsigned 64-bit integer value instance as a serialized byte-stream for transmission via. a communication interface
        /// </summary>
        /// <returns>
        /// Byte-stream of the underlying input instance and it's value
        /// </returns>
        public override byte[] ToByteStream()
        {
            byte[] baseBytes = base.ToByteStream();
            // Always 8 bytes, which matches the reader's fixed-size check.
            byte[] valueBytes = BitConverter.GetBytes(Value);

            byte[] byteStream = new byte[baseBytes.Length + valueBytes.Length];
            int offset = 0;
            Buffer.BlockCopy(baseBytes, 0, byteStream, offset, baseBytes.Length);
            offset += baseBytes.Length;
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

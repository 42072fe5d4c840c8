using System;

namespace Obradex.Common.Items
{
    /// <summary>
    /// The value is stored as the byte 0 or 1, matching the single byte on the wire.
    /// </summary>
    public class ItemBoolean : Item, IValueAssignable<bool>
    {
        /// <summary>
        /// Actual byte buffer representing the content which is encapsulated in this object
        /// </summary>
        private byte m_value;

        /// <summary>
        /// Initializes a new instance of the ItemBoolean class with a given name and a value.
        /// </summary>
        /// <param name="name">Specifies the name of the input item.</param>
        /// <param name="value">Specifies the boolean value of the input item.</param>
        public ItemBoolean(string name, bool value) : base(name, ITEM_VALUE_TYPE.Boolean)
        {
            // Normalizing to 1 matches the reader, which accepts only 1 as true.
            m_value = value ? (byte)1 : (byte)0;
        }

        /// <summary>
        /// Byte buffer representing the content which is encapsulated and hold within this object
        /// </summary>
        public bool Value
        {
            get
            {
                return m_value == 1;
            }

            set => m_value = value ? (byte)1 : (byte)0;
        }


        /// <summary>
        /// Returns the boolean value instance as a serialized byte-stream for transmission via. a communication interface
        /// </summary>
        /// <returns>
        /// Byte-stream of the underlying input instance and it's value
        /// </returns>
        public override byte[] ToByteStream()
        {
            // Layout is the base header followed by one value byte.
            byte[] baseBytes = base.ToByteStream();
            byte[] valueBytes = new byte[] { m_value };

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
            if (!disposedValue)
            {
                // Wiped only on explicit dispose; the finalizer path leaves the value.
                if (disposing)
                {
                    m_value = 0;
                }
            }

            base.Dispose(disposing);
        }
    }
}

using System;

namespace Intel.SSR.Common.Data
{
    /// <summary>
    /// Holds a buffer of bytes.
    /// </summary>
    public class BitsData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BitsData"/> class.
        /// </summary>
        /// <param name="data">The bytes to hold.</param>
        public BitsData(byte[] data)
        {
            // The array is kept as given, not copied, so writes through the caller's reference
            // show up here.
            this.Data = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitsData"/> class.
        /// </summary>
        /// <param name="data">The hex digits, two a byte.</param>
        /// <param name="isHex">Set to <c>true</c>: the only form RenvoTo reads, hex text.</param>
        public BitsData(string data, bool isHex)
        {
            // Convert.FromHexString throws FormatException on an odd digit count or a non-hex
            // character.
            this.Data = Convert.FromHexString(data);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitsData"/> class with a copy of the other's bytes.
        /// </summary>
        /// <param name="other">The bits data to copy.</param>
        public BitsData(BitsData other)
        {
            // Other and its Data must not be null. The clone gets its own array, so writes to one
            // do not reach the other.
            this.Data = (byte[])other.Data.Clone();
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public byte[] Data { get; set; }

        /// <summary>
        /// Determines whether the specified bits data is null.
        /// </summary>
        /// <param name="bitsData">The bits data.</param>
        /// <returns><c>true</c> if the bits data is null; otherwise, <c>false</c>.</returns>
        public static bool IsNull(BitsData bitsData)
        {
            // RenvoToLine.Clone uses this to skip copying buffers that are absent.
            return bitsData == null;
        }
    }
}

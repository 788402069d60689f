/*
 * Base type of all device frames: a flag byte plus a private copy of the data bytes. Each subtype
 * builds its own wire bytes through DataToBeSent, and the synch constants and CountCheckSum are
 * shared with subtypes for that encoding.
 */
using System;

namespace Calmelia.CanSnifferModel
{
    [Serializable]
    public abstract class FrameLLC
    {
        #region public const variables
        public const int Synch = 0x43;
        public const int SynchForInterfaceResponse = 0x63;
		public const int StrangeSynchForSOLROVEL960 = 0x05;
        public const int SynchLength = 1;
        #endregion public const variables

        #region public proeperties
        public byte[] Data { get; private set; }

        /// <summary>
		/// data length.
		/// flag may be the value of the count of DataField.
		/// </summary>
        public byte Flag { get; protected set; }
        #endregion public proeperties

        #region public methods
        public FrameLLC(byte flag, byte[] data)
        {
            this.Flag = flag;
            // The data is copied, so later changes to the caller's array do not alter the frame;
            // null data throws.
            this.Data = new byte[data.Length];
            Buffer.BlockCopy(data, 0, Data, 0, data.Length);
        }

        public override string ToString()
        {
            return StringConversion.ByteArrayToString(Data, 16);
        }

        public abstract byte[] DataToBeSent { get; }

        /// <summary>
		/// Calculate the check-sum of a part of byte array.
		/// </summary>
		/// <param name="array">byte array.</param>
		/// <param name="startIndex">start point of counting.</param>
		/// <param name="endIndex">end point of counting.</param>
		/// <returns>calculated check-sum value.</returns>
		public static byte CountCheckSum(byte[] array, int startIndex, int endIndex)
		{
			// endIndex is inclusive and the byte sum wraps modulo 256: bytes 0xF0 and 0x20 give
			// 0x10.
			byte result = 0;
			for(int i=startIndex;i<=endIndex;i++)
				result += array[i];
			return result;
		}
		#endregion public methods
    }
}

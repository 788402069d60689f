/*
 * Represents one CAN message as the device carries it: a flag byte with length and option bits, a
 * 2- or 4-byte header, the data, and an optional timestamp. The first constructor decodes a
 * received frame and its direction. The second builds an outgoing frame and computes its flag with
 * CreateFlg. DataToBeSent encodes the frame with a synch byte and a checksum.
 */
using System;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
    [Serializable]
    public class FrameCanData : FrameLLC
    {
        private static readonly int ShortHeaderlength = 2;
        private static readonly int LongHeaderLength = 4;
		public const int MaxFrameLength = 17;

        #region public properties

        public byte[] Header { get; private set; }

        #region flag properties
        public bool TimeValid { get; private set; }
		public ushort TimeStamp { get; private set; }

		/// <summary>
		/// True : If remote-frame
		/// </summary>
		public bool Remote { get; private set; }

        /// <summary>
        /// True : Is Configuration response
        /// </summary>
        public bool ConfigurationResponse { get; private set; }

        public FrameSources FrameSource { get; protected internal set; }

        #endregion flag properties

        #endregion public properties

        #region public methods
        public FrameCanData(byte flag, byte[] data, byte[] header, ushort timeStamp = 0, bool config = false)
            : base(flag, data)
		{
            ConfigurationResponse = config;
            
            Header = new byte[header.Length];
            Buffer.BlockCopy(header, 0, Header, 0, header.Length);

			// Flag bit 0x10 marks a remote frame and bit 0x20 a valid timestamp. Without bit 0x20,
			// TimeStamp stays 0 whatever value was passed.
			Remote = (flag & 0x10) == 0x10;

			if( TimeValid = ((flag & 0x20) == 0x20) ){
                TimeStamp = timeStamp;
            }

            if (Header.Length > 0)
            {
                // The top bit of the last header byte gives the direction, with set meaning In. It
                // is then cleared, so the stored header no longer carries it. The caller's header
                // was copied first and stays unchanged.
                FrameSource = (((Header[Header.Length - 1] & 0x80) == 0x80) ? FrameSources.In : FrameSources.Out);
                Header[Header.Length - 1] &= 0x7F;
            }
		}

		/// <summary>
		/// Create a frame for SendingInterval frame.
		/// </summary>
		/// <remarks>
		/// byte flag = CreateFlg();
		/// 
		/// flag.Remote = false
		/// flag.ConfigurationResponse = false
		/// flag.TimeValid = false
		/// flag.TimeStamp = 0
		/// </remarks>
		/// <param name="data">
		/// nessesary of Flag
		/// </param>
		/// <param name="header">
		/// if header.length == 4 then EID = true
		/// if header.length == 2 then EID = false
		/// short is 11bit or 2-byte.
		/// long is 29bit or 4-byte.
		/// nessesary of Flag
		/// </param>
		/// <param name="remote">
		/// Remote frame!!!
		/// nessesary of Flag
		/// </param>
		public FrameCanData(byte[] data, byte[] header, bool remote = false)
			: base(CreateFlg(header, data, remote), data)
		{
            // Headers of up to 2 bytes become a 2-byte header and longer ones a 4-byte header.
            // Shorter input is padded with trailing zeros and input over 4 bytes is cut to 4.
            // Example: a 3-byte header becomes 4 bytes with the last one 0.
            if (header.Length <= ShortHeaderlength)
            {
                Header = new byte[ShortHeaderlength];
            }
            else
            {
                Header = new byte[LongHeaderLength];
            }

            Remote = remote;
            FrameSource = FrameSources.Out;

            Buffer.BlockCopy(header, 0, Header, 0, (header.Length <= LongHeaderLength) ? header.Length : LongHeaderLength);
		}

        protected static byte CreateFlg(byte[] header, byte[] data, bool remote = false)
		{
			byte result = 0;
			// Bit 0x80 is set when the header is longer than 2 bytes, the low bits carry the data
			// length unless the frame is remote, and 0x10 marks remote. Example: a 4-byte header
			// with 8 data bytes, not remote, gives 0x88; a 2-byte remote header gives 0x10.
			result |= (byte)((header.Length > ShortHeaderlength)? 0x80 : 0);
            if (!remote)
                result |= (byte)data.Length;
			result |= (byte)((remote)? 0x10 : 0);
			
			return result;
		}

        public override string ToString()
        {
            // The header is printed in reverse order, and an r is appended for remote frames.
            return StringConversion.ByteArrayToString(Header.Reverse().ToArray(), 16) + " \t" + base.ToString() + " \t" + ((Remote) ? "r" : "");
        }

        public override byte[] DataToBeSent
        {
            get
            {
                // Layout: synch, flag, header, data unless remote, then checksum. A 2-byte header
                // with 8 data bytes therefore gives 13 bytes.
                byte[] result = new byte[1 + Header.Length + ((Remote == false) ? Data.Length : 0) + 2];
                int pos = 0;
                //Header
                for (; pos < SynchLength; pos++)
                    result[pos] = FrameLLC.Synch;

                result[pos++] = Flag;
                Buffer.BlockCopy(Header, 0, result, pos, Header.Length);
                pos += Header.Length;
                if (Remote == false)
                {
                    Buffer.BlockCopy(Data, 0, result, pos, Data.Length);
                    pos += Data.Length;
                }
                // The last byte is still 0 when the sum is taken, so the checksum is the byte sum
                // of everything before it.
                result[result.Length - 1] = CountCheckSum(result, 0, result.Length - 1);

                return result;
            }
        }
        #endregion public methods
    }
}

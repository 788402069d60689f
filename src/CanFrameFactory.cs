/*
 * Decodes one frame from the start of the sniffer byte stream. CreateFrame reads up to 18 bytes
 * and picks a layout from the leading synch byte and the control byte (scp). It then checks the
 * trailing checksum and builds a data, configuration, script configuration or acknowledge frame.
 * bytesTaken is the frame size on success, 0 when more bytes are needed, and 1 to move past a byte
 * that starts no valid frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
	public class CanFrameFactory : IFrameParsingFactory<FrameLLC>
	{
		private static List<byte> synchValues = new List<byte>() { FrameLLC.Synch, FrameLLC.SynchForInterfaceResponse, FrameLLC.StrangeSynchForSOLROVEL960 };

		public bool CreateFrame(IEnumerable<byte> data, out FrameLLC frame, out int bytesTaken)
		{
			frame = null;
			bytesTaken = 0;

			List<byte> bytes = new List<byte>(17);
			int count = 0;
			foreach (var item in data)
			{
				// count is compared before it is incremented, so at most 18 bytes are copied.
				if (count++ > 17) break;
				bytes.Add(item);
			}

			byte[] dataBytes = bytes.ToArray();

			if (dataBytes.Length < (SynchLength + 2))
			{
				return false;
			}

			byte scp;

			// After a leading 0x05 the control byte sits at index 2 instead of 1.
			if (dataBytes[0] == FrameLLC.StrangeSynchForSOLROVEL960)
			{
				scp = dataBytes[SynchLength + 1];
			}
			else
			{
				scp = dataBytes[SynchLength];
			}

			// Control bits: bit 7 gives 4 or 2 data-code bytes, bit 5 adds a 2-byte id, bit 6
			// marks configuration, and the low nibble is the payload length.
			if (dataBytes[0] == FrameLLC.Synch || (dataBytes[0] == FrameLLC.SynchForInterfaceResponse && (scp & 0x40) == 0))
			{
				int dataLenghtCode = (scp >> 7) == 1 ? 4 : 2;
				bool _16bitFrame = ((scp >> 5) & 1) == 1;
				int length = scp & 0xF;
				bool configurationFrame = ((scp >> 6) & 1) == 1;

				// Example: scp 0xA3 gives 1 + 2 + 4 + 3 + 1 = 11, so the checksum is at index 11
				// and 12 bytes are taken.
				int frameLength = 1 + (_16bitFrame ? 2 : 0) + dataLenghtCode + length + SynchLength;

				if (frameLength >= FrameCanData.MaxFrameLength)
				{
					bytesTaken = 1;
					return false;
				}

				if (dataBytes.Length <= frameLength)
				{
					return false;
				}

				//checksum
				if (dataBytes[frameLength] == FrameLLC.CountCheckSum(dataBytes, 0, frameLength - 1))
				{
					byte[] frameDataCodeBytes = new byte[dataLenghtCode];
					Buffer.BlockCopy(dataBytes, SynchLength + 1 + (_16bitFrame ? 2 : 0), frameDataCodeBytes, 0, dataLenghtCode);

					byte[] frameDataBytes = new byte[length];
					Buffer.BlockCopy(dataBytes, SynchLength + 1 + (_16bitFrame ? 2 : 0) + dataLenghtCode, frameDataBytes, 0, length);

					if (_16bitFrame)
					{
						byte[] frameIdBytes = new byte[2];
						Buffer.BlockCopy(dataBytes, 2, frameIdBytes, 0, 2);
						// The bytes are reversed so that byte 2 becomes the high byte on a
						// little-endian machine.
						UInt16 id = BitConverter.ToUInt16(frameIdBytes.Reverse().ToArray(), 0);
						frame = new FrameCanData(scp, frameDataBytes, frameDataCodeBytes, id, dataBytes[0] == FrameLLC.SynchForInterfaceResponse);
					}
					else if (!configurationFrame)
					{
						frame = new FrameCanData(scp, frameDataBytes, frameDataCodeBytes, 0, dataBytes[0] == FrameLLC.SynchForInterfaceResponse);
					}
					else
					{
						// Needs the speed and a flags byte whose bits 0-2 are three flags; the
						// last flag is bit 0 of stream byte 3.
						if (frameDataBytes.Length >= 2)
						{
							frame = new FrameConfiguration((CANSpeed)frameDataBytes[0], (frameDataBytes[1] & 0x01) == 0x01, 
								(frameDataBytes[1] & 0x02) == 0x02, (frameDataBytes[1] & 0x04) == 0x04,
								(dataBytes[3] & 0x01) == 0x01);
						}
						else
						{
							bytesTaken = 1;
							return false;
						}
					}
					bytesTaken = frameLength + 1;
					return true;
				}
				bytesTaken = 1;
				return false;
			}

			else if (dataBytes[0] == FrameLLC.SynchForInterfaceResponse || dataBytes[0] == FrameLLC.StrangeSynchForSOLROVEL960)
			{
				// shift moves the fixed positions by one when 0x05 precedes 0x63.
				int shift = 0;
				if (dataBytes[0] == FrameLLC.StrangeSynchForSOLROVEL960)
				{
					if (dataBytes[1] != FrameLLC.SynchForInterfaceResponse)
					{
						bytesTaken = 1;
						return false;
					}
					else
					{
						shift = 1;
					}
				}
				else
				{
					// Script and extended acknowledge layout: the payload starts at index 4 and
					// the checksum follows it. Example: scp 0x42 puts the checksum at index 6 and
					// takes 7 bytes.
					if (dataBytes.Length >= 4 && (scp & 0xF0) == 0x40)
					{
						if (dataBytes[2] != FrameCanAcknowledge.FirstDataByte || dataBytes[3] != FrameCanAcknowledge.SecondDataByte)
						{
							int length = scp & 0x0F;
							
							int frameLength = length + 4;
							if (frameLength >= FrameCanData.MaxFrameLength)
							{
								bytesTaken = 1;
								return false;
							}

							if (dataBytes.Length > frameLength)
							{
								if (dataBytes[frameLength] == FrameLLC.CountCheckSum(dataBytes, 0, frameLength - 1))
								{

									byte[] frameDataBytes = new byte[length];
									Buffer.BlockCopy(dataBytes, 4, frameDataBytes, 0, length);

									// True when the three low bits of byte 2 are clear; byte 2
									// then selects the acknowledge kind.
									if ((~dataBytes[2] & 0x07) == 0x07)
									{
										switch (dataBytes[2])
										{
											case (byte)CommandTypes.Aknowledge:
												frame = new FrameCanAcknowledge(scp, frameDataBytes, SnifferDeviceTypes.SOLROVEL965, true);
												break;
											case (byte)CommandTypes.SerialNumber:
												frame = new FrameCanSerialNumberAcknowledge(scp, frameDataBytes);
												break;
											default:
												bytesTaken = 1;
												return false;
										}
									}
									else
									{
										// The low nibble of byte 2 selects the script kind and its
										// high nibble is the script index; byte 3 holds the flags.
										switch (dataBytes[2] & 0x0F)
										{
											case 0x01:
											case 0x09:
												{
													if (frameDataBytes.Length >= 4)
													{
														frame = new FrameIntervalScriptConfiguration((byte)((0xF0 & dataBytes[2]) >> 4),
														(dataBytes[3] & 0x01) == 0x01, (dataBytes[3] & 0x02) == 0x02, BitConverter.ToUInt32(frameDataBytes, 0));
													}
													else
													{
														frame = new FrameIntervalScriptConfiguration((byte)((0xF0 & dataBytes[2]) >> 4),
														false, (dataBytes[3] & 0x02) == 0x02, 0);
													}
												}
												break;
											case 0x02:
											case 0x0A:
												frame = new FrameResponseScriptConfiguration((byte)((0xF0 & dataBytes[2]) >> 4), (dataBytes[3] & 0x01) == 0x01,
													(dataBytes[3] & 0x02) == 0x02, (0x40 & dataBytes[3]) == 0x40, (0x20 & dataBytes[3]) == 0x20,
													(0x80 & dataBytes[3]) == 0x80, (0x10 & dataBytes[3]) == 0x10);
												break;
											default:
												bytesTaken = 1;
												return false;
										}
									}

									bytesTaken = frameLength + 1;
									return true;
								}

								bytesTaken = 1;
								return false;
							}

							return false;
						}
					}
				}

				// Short acknowledge: always 8 bytes, with a fixed byte pair after the control
				// byte; the device type follows from shift.
				if (dataBytes.Length >= 8)
				{
					if (dataBytes[2 + shift] != FrameCanAcknowledge.FirstDataByte || dataBytes[3 + shift] != FrameCanAcknowledge.SecondDataByte)
					{
						bytesTaken = 1;
						return false;
					}

					byte[] frameDataBytes = new byte[7 - shift];
					Buffer.BlockCopy(dataBytes, 1 + shift, frameDataBytes, 0, 7 - shift);
					frame = new FrameCanAcknowledge(scp, frameDataBytes, shift == 0 ? SnifferDeviceTypes.PCICAN : SnifferDeviceTypes.SOLROVEL960);
					bytesTaken = 8;
					return true;
				}


				return false;
			}

			bytesTaken = 1;
			return false;
		}

		public int SynchLength
		{
			get { return 1; }
		}

		public IEnumerable<byte> SynchValues
		{
			get { return synchValues; }
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using GuiShared.FileManagement;
using Newtonsoft.Json;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.BadgeScanners
{
	/// <summary>
	/// Decodes raw reader bits into a badge string. The configuration comes from JSON fetched from
	/// the service.
	/// </summary>
	[Serializable]
	public class BadgeFormatter
	{
		public bool ReverseBytes;
		public bool ReverseBits;
		public bool InvertBits;
		public bool EnforceBitCount;
		public int ExpectedBitCount;

		public List<BadgeSliceFormatter> Slices;

		public string GetFormattedBadge(byte[] bytes, int bitCount, bool applyHardwareOptions = false)
		{
			// Formatter is configured to only accept certain bit-count cards
			if (EnforceBitCount && bitCount != ExpectedBitCount)
				return null;


			// Can only invert and reverse values if provided 
			if (applyHardwareOptions)
			{

				if (InvertBits)
				{
					for (int i = 0; i < bytes.Length; i++)
						bytes[i] = (byte) ~bytes[i];

					// Inverting also turns on the unused padding bits of the last byte. Masking
					// keeps only the low (bitCount & 7) bits. For example, with 26 bits the last
					// byte keeps 2 bits under mask 0x03.
					if ((bitCount & 7) != 0 && bytes.Length > 0)
					{
						byte mask = BadgeSliceFormatter.BIT_MASK_RIGHT_SHIFT_LOOKUP[bitCount & 7]; // Last byte, just mask out the part after the bitcount
						bytes[bytes.Length - 1] &= mask;
					}
				}
				
				// ReverseBytes takes priority, so when both flags are set ReverseBits is ignored.
				if (ReverseBytes)
					bytes = bytes.Reverse().ToArray(); //Reverse the order of the bytes
				else if (ReverseBits) // including reverse bits is illogical
				{
					// This code assumes trailing 0-bits have no impact on the reading (i.e. the streamed wiegand bits leave 0 at the leftovers
					// Offset between bitcount and in storage and the internal bits (i.e. either 1, 2,..,6 or 7
					byte[] reversed = new byte[bytes.Length];
					// The array is first shifted left by the padding, so that after a full bit
					// reversal the real bits start at bit 0. For example, with 26 bits the offset
					// is 6.
					int bitCountOffset = (8 - bitCount) & 7;
					byte remainderMask = (byte)(~BadgeSliceFormatter.BIT_MASK_RIGHT_SHIFT_LOOKUP[(8 - bitCountOffset) & 7]); // Byte value between 128 - 2

					int prevRemainder = 0;
					for (int i = 0; i < bytes.Length; i++)
					{
						reversed[i] = (byte)((bytes[i] << bitCountOffset) | (prevRemainder >> (8 - bitCountOffset)));
						prevRemainder = bytes[i] & remainderMask;
					}

					for (int i = 0; i < bytes.Length; i++)
					{
						int x = reversed[i];
						// This multiply-and-mask expression reverses the 8 bits of one byte. For
						// example, 0x01 becomes 0x80.
						reversed[i] = (byte)(((x * 0x802 & 0x22110) | (x * 0x8020 & 0x88440)) * 0x10101 >> 16);
					}

					// Byte order is also reversed, which completes the reversal across the whole
					// bit string.
					int pos = bytes.Length - 1;
					for (int i = 0; i < bytes.Length; i++)
						bytes[i] = reversed[pos--];
				}
			}

			string[] sliceValues = Slices.Select(s => s.GetSliceString(bytes)).ToArray();

			// Any slice returning null rejects the whole badge.
			if (sliceValues.Any(s => s == null)) // One of the slices is not a valid consituent
				return null;

			return String.Join("", sliceValues);
		}

		public string LogInfo()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append($"{nameof(ReverseBytes)}: {ReverseBytes}; ");
			sb.Append($"{nameof(ReverseBits)}: {ReverseBits}; ");
			sb.Append($"{nameof(InvertBits)}: {InvertBits}; ");
			sb.Append($"{nameof(EnforceBitCount)}: {EnforceBitCount}; ");
			sb.Append($"{nameof(ExpectedBitCount)}: {ExpectedBitCount}; ");

			sb.Append(String.Join(",", Slices.Select(s => s.LogInfo())));

			return sb.ToString();
		}
	}

	public static class BadgeFormatterSerialization
	{
		public static string SerializeToString(BadgeFormatter item)
		{
			return JsonConvert.SerializeObject(item, Formatting.None);
		}

		public static BadgeFormatter DeserializeFromString(string serializedString)
		{
			return JsonConvert.DeserializeObject<BadgeFormatter>(serializedString);
		}
	}

	[Serializable]
	public class BadgeSliceFormatter
	{
		/// <summary>
		/// Entry n masks the low n bits. For example, entry 3 is 0x07. Index 0 gives 0, so callers
		/// first check that the remainder is non-zero.
		/// </summary>
		public static readonly byte[] BIT_MASK_RIGHT_SHIFT_LOOKUP =
		new byte[] { 0, 0x1, 0x3, 0x7, 0xf, 0x1f, 0x3f, 0x7f };

		public string FreeText;

		public int StartBit;
		public int BitCount;
		public bool IsHexFormat;
		public bool IsHexLowerCase;
		public int FixedDigits;

		/// <summary>
		/// This parameterless constructor lets the JSON deserializer create the object.
		/// </summary>
		private BadgeSliceFormatter()
		{
			
		}

		public BadgeSliceFormatter(string text)
		{
			FreeText = text;
		}

		public BadgeSliceFormatter(int startBit, int bitCount, bool isHexFormat, bool isHexLowerCase, int numFixedDigits)
		{
			FreeText = null;
			StartBit = startBit;
			BitCount = bitCount;
			IsHexFormat = isHexFormat;
			IsHexLowerCase = isHexLowerCase;
			FixedDigits = numFixedDigits;
		}

		//Can only be used for short reads by set a smaller start bit, or reducing bit count.
		public string GetSliceString(byte[] bytes)
		{
			// A text slice outputs its literal text and ignores the bits.
			if (FreeText != null)
				return FreeText;

			return FormatSlice(bytes, StartBit, BitCount, IsHexFormat, IsHexLowerCase, FixedDigits);
		}

		// Returns null if an error occurs -- null can be returned if there are too few bits in a byte array.
		private static string FormatSlice(byte[] byteArray, int startBit, int numBits, bool isHexFormat, bool isHexLowerCase, int fixedDigits)
		{
			int sizeInBits = ((byteArray != null) ? byteArray.Length : 0) * 8;

			// A BitCount of -1 means "from StartBit to the end of the data".
			if (numBits == -1)
			{
				numBits = sizeInBits - startBit;
				if (numBits < 0)
					numBits = 0;
			}

			if (!(byteArray != null && startBit >= 0) || numBits < 0)
				return null;

			// A slice that starts past the data, or runs beyond it, is cut short rather than
			// rejected. The result is then "0", or zero-padded to the fixed width.
			if (startBit > sizeInBits) // Start Bit is past the end of the string. 
			{
				startBit = 0;
				numBits = 0;
			}

			if (startBit + numBits > sizeInBits)
				numBits = sizeInBits - startBit;

			// Holds at most 96 bits, which is the capacity of a decimal. A numBits above 96 would
			// overflow this buffer.
			byte[] result = new byte[12]; // Can store 96 bits, 12*8;

			int remainderBits = startBit & 7; // Bit value to start taking bits from within byte
			int bytePointer = startBit >> 3; // Whole number of bytes into array to start

			int chopMask = BIT_MASK_RIGHT_SHIFT_LOOKUP[remainderBits];

			int bytesToProcess = numBits >> 3;
			if ((numBits & 7) != 0)
				bytesToProcess++;
			int processPointer = bytesToProcess - 1;
			int readPointer = processPointer + bytePointer;

			int prevRemainder = 0;
			// Bits above the slice are shifted in from the next-higher byte. Bit 0 is the least
			// significant bit of byteArray[0].
			if (remainderBits != 0 && readPointer < byteArray.Length - 1)
				prevRemainder = byteArray[readPointer + 1] & chopMask;
			else
				prevRemainder = 0;
				
			for (int i = processPointer; i >= 0 ; i--)
			{
				result[i] = (byte)((byteArray[readPointer] >> remainderBits) | (prevRemainder << (8 - remainderBits)));
				prevRemainder = byteArray[readPointer] & chopMask;
				readPointer--;
			}

			// Final check to make sure that the result can be processed into a digit, for instance numBits might be 40 and we get an value of 26 bits. For each most sig bit, 6 LSBits in the first byte processed will be 0s
			int lastBits = numBits & 7;
			if (lastBits > 0)
				result[bytesToProcess - 1] &= BIT_MASK_RIGHT_SHIFT_LOOKUP[lastBits];

			string output;
			// Conversion and formatting to string
			if (isHexFormat)
			{
				output = String.Join("", result.Take(bytesToProcess).Reverse().Select(b => b.ToString(isHexLowerCase ? "x2" : "X2"))); // Convert result to hex string
				// Leading zero nibbles are stripped. An all-zero slice becomes "0".
				output = output.TrimStart('0');
				if (String.IsNullOrEmpty(output))
					output = "0";
			}
			else
			{
				int int0 = result[0] + (result[1] << 8) + (result[2] << 16) + (result[3] << 24);
				int int1 = result[4] + (result[5] << 8) + (result[6] << 16) + (result[7] << 24);
				int int2 = result[8] + (result[9] << 8) + (result[10] << 16) + (result[11] << 24);

				// The three little-endian 32-bit words form a 96-bit unsigned integer, giving a
				// decimal string.
				decimal bn = new decimal(int0, int1, int2, false, 0);
				output = bn.ToString();
			}

			if (fixedDigits == 0) // Variable length outupt
				return output;
			else if (fixedDigits > output.Length) // Pad short lengths
				return output.PadLeft(fixedDigits, '0');
			else // Trim string to formatter width
				return output.Substring(output.Length - fixedDigits); 
		}

		public string LogInfo()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append($"{nameof(StartBit)}: {StartBit}; ");
			sb.Append($"{nameof(BitCount)}: {BitCount}; ");
			sb.Append($"{nameof(IsHexFormat)}: {IsHexFormat}; ");

			return sb.ToString();
		}
	}

	public class BadgeScannerConfigFileGetter : IFileGetter
	{
		public IStreamingInfo StreamInfo { get; }

		public WcfFileTransferRequest FileInfo { get; internal set; }

		public bool ExtractFromZip => false;

		public bool ForceServiceUpdate => false;

		public bool LocalSaveOverride => false;

		public BadgeScannerConfigFileGetter(WcfBadgeScannerFormat formatInfo, IStreamingInfo streamInfo)
		{
			StreamInfo = streamInfo;
			// The request is keyed by the configuration file's timestamp, so the service can tell
			// which version of the format file is needed.
			FileInfo = new WcfFileTransferRequest
			{
				Type = ToolControlSystem.Enums.FileTypes.BadgeScannerFormat,
				StartTime = formatInfo.ConfigFileTimeStamp
			};
		}

		public void Execute()
		{
			Log.Write("Retrieving badge scanner config file");
			FileGetter.ExecuteGetter(this);
		}

		public void Cleanup()
		{
		}

		public Stream GetStream()
		{
			return StreamInfo.PullFileFromService(FileInfo);
		}

		public void ProcessStream(Stream theStream)
		{
		}
	}
}

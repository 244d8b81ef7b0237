/*
 * The 220-byte load descriptor: two Int32 words, a 60-byte program name, a 150-byte argument
 * string and an Int16, in that order with no padding (4 + 4 + 60 + 150 + 2 = 220). ToByte writes
 * it for MakeLoadPacket and FromByte reads it for ExtractLoadPacket.
 */
using System;
using Wts.MemOp;

namespace Wts.Structs
{
	internal class LoadDesc
	{
		public const int STRUCT_SIZE = 220;
		public const int SHORT_PATH = 60;
		public const int MAX_ARGSTRING = 150;

		public Int32 dwFlags = 0;
		public Int32 dwParentID = 0;
		public Char[] szProgram = new Char[SHORT_PATH];		//zero terminated.
		public Char[] szArg = new Char[MAX_ARGSTRING];		//zero terminated.
		public Int16 nModalPort = 0;

		/// <summary>
		/// Decoded string forms of the two text fields, filled by FromByte.
		/// </summary>
		public string sProgram = "";
		public string sArgs = "";

		public unsafe Byte[] ToByte()
		{			
			Byte[] r = new Byte[STRUCT_SIZE];

			fixed(Byte* pb = &r[0])
			{
				int ix = 0;
				*(Int32*)(pb+ix) = dwFlags;
				ix += 4;
				*(Int32*)(pb+ix) = dwParentID;
				ix += 4;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szProgram), 0, r, ix, SHORT_PATH);

				ix += SHORT_PATH;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szArg), 0, r, ix, MAX_ARGSTRING);
				ix += MAX_ARGSTRING;

				*(Int16*)(pb+ix) = nModalPort;
				ix += 2;
			}
			return r;
		}

		public unsafe void FromByte(Byte[] data)
		{
			Byte[] ra;
			Byte[] rb;
			ra = new Byte[SHORT_PATH];
			rb = new Byte[MAX_ARGSTRING];
			fixed(Byte* pb = &data[0])
			{
				int ix = 0;
				dwFlags = *(Int32*)(pb + ix);
				ix += 4;
				dwParentID = *(Int32*)(pb + ix);
				ix += 4;
				PackStruct.MemCopy(data, ix, ra, 0, SHORT_PATH);
				ix += SHORT_PATH;

				PackStruct.MemCopy(data, ix, rb, 0, MAX_ARGSTRING);
				ix += MAX_ARGSTRING;

				nModalPort = *(Int16*)(pb + ix);
				ix += 2;
			}
			sProgram = CvtAnsiToString.ToText(ra);
			// After FromByte, szProgram and szArg hold only the decoded characters, not the full
			// field width; ToByte still emits 60 and 150 bytes because MemCopy zero-pads.
			szProgram = sProgram.ToCharArray();
			sArgs = CvtAnsiToString.ToText(rb);
			szArg = sArgs.ToCharArray();
		}
	}

}

/*
 * Decodes a 38-byte font-table record: Int16 id, a 32-byte face name, Int16 point size and UInt16
 * flags (2 + 32 + 2 + 2). The face name becomes sFamily through CvtAnsiToString.ToText, which
 * stops at its first zero byte.
 */
using System;
using Wts.MemOp;

namespace Wts.Structs
{
	internal class WtsFont
	{
		public const int STRUCT_SIZE = 38;
		public Int16 FontId = 0;
		public const int LF_FACESIZE=32;
		public Char[] szFamily = new Char[LF_FACESIZE];
		public Int16  nPointSize = 0;
		public UInt16 wFlags = 0;

		public string sFamily = "";

		public unsafe void FromByte(Byte[] data)
		{
			Byte[] ra;
			ra = new Byte[LF_FACESIZE];

			fixed(Byte* pb = &data[0])
			{
				int ix = 0;
				FontId = *(Int16*)(pb + ix);
				ix += 2;
				PackStruct.MemCopy(data, ix, ra, 0, LF_FACESIZE);
				ix += LF_FACESIZE;
				nPointSize = *(Int16*)(pb + ix);
				ix += 2;
				wFlags = *(UInt16*)(pb + ix);
				ix += 2;

			}
			sFamily = CvtAnsiToString.ToText(ra);
		}
	}

}

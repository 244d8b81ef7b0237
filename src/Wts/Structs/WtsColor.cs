/*
 * Decodes a 6-byte colour-table record, an Int16 id followed by a 32-bit colour, and splits the
 * colour into red, green and blue bytes with PackStruct's Get*Value helpers.
 */
using System;
using Wts.MemOp;

namespace Wts.Structs
{
	internal class WtsColor
	{
		public const int STRUCT_SIZE = 6;
		public Int16 ColorId = 0;
		public UInt64 clr = 0;

		public int red = 0;
		public int blue = 0;
		public int green = 0;

		public unsafe void FromByte(Byte[] data)
		{
			fixed(Byte* pb = &data[0])
			{
				int ix = 0;
				ColorId = *(Int16*)(pb + ix);
				ix += 2;
				// Read as UInt32 and widened, so the upper 32 bits of clr are 0.
				clr = *(UInt32*)(pb + ix);
				ix += 4;

				red = PackStruct.GetRValue(clr);
				blue =  PackStruct.GetBValue(clr);
				green = PackStruct.GetGValue(clr);
			}
		}
	}

}

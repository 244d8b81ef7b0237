/*
 * The 12-byte event record placed right after the header in an exec-event packet: WParam, LParam
 * and uiMsg as Int32 values in that order, native byte order.
 */
using System;
using Wts.MemOp;

namespace Wts.Structs
{
	internal class Event
	{
		public const int STRUCT_SIZE = 12;
		public Int32 WParam = 0;
		public Int32 LParam = 0;
		public Int32 uiMsg = 0;

		public unsafe Byte[] ToByte()
		{			
			Byte[] r = new Byte[STRUCT_SIZE];

			fixed(Byte* pb = &r[0])
			{
				int ix = 0;
				*(Int32*)(pb + ix) = WParam;
				ix += 4;
				*(Int32*)(pb+ix) = LParam;
				ix += 4;
				*(Int32*)(pb+ix) = uiMsg;
				ix += 4;
			}
			return r;
		}
	}

}

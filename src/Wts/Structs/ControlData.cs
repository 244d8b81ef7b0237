/*
 * The 20-byte per-control state record sent in exec-event packets and read back by
 * PackStruct.ExtractControls. Fields are written and read in declaration order with no padding,
 * Int16 and Int32 in native byte order: 2 + 4 + 2 * 5 + 4 = 20.
 */
using System;
using Wts.MemOp;

namespace Wts.Structs
{
	internal class ControlData
	{
		public const int STRUCT_SIZE = 20;
		public Int16 ControlId = 0;
		/// <summary>
		/// MakeControlPacket fills this from a WtsControl's two 16-bit state halves via MAKELONG.
		/// </summary>
		public Int32 dwState = 0;
		public Int16 X = 0;
		public Int16 Y = 0;
		public Int16 Width = 0;
		public Int16 Height = 0;
		public Int16 intype = 0;
		public Int32 nTextOffset = 0;

		public const Int16 CTRL_HIDDEN		=	0x0001;
		public const Int16 CTRL_DISABLED	=	0x0002;
		public const Int16 CTRL_SELMASK		=	0x0004;
		public const Int16 CTRL_TABSTOP		=	0x200;
		public const Int16 CTRL_READONLY	=	0x400;
		public const Int16 CTRL_NUMERIC		=	0x4000;


		public unsafe Byte[] ToByte()
		{			
			Byte[] r = new Byte[STRUCT_SIZE];

			fixed(Byte* pb = &r[0])
			{
				int ix = 0;
				*(Int16*)(pb + ix) = ControlId;
				ix += 2;
				*(Int32*)(pb+ix) = dwState;
				ix += 4;
				*(Int16*)(pb+ix) = X;
				ix += 2;
				*(Int16*)(pb+ix) = Y;
				ix += 2;
				*(Int16*)(pb+ix) = Width;
				ix += 2;
				*(Int16*)(pb+ix) = Height;
				ix += 2;
				*(Int16*)(pb+ix) = intype;
				ix += 2;
				*(Int32*)(pb+ix) = nTextOffset;
				ix += 4;
			}
			return r;
		}

		/// <summary>
		/// data must hold at least 20 bytes; ExtractControls always passes a 20-byte buffer.
		/// </summary>
		public unsafe void FromByte(Byte[] data)
		{
			fixed(Byte* pb = &data[0])
			{
				int ix = 0;
				ControlId = *(Int16*)(pb + ix);
				ix += 2;
				dwState = *(Int32*)(pb + ix);
				ix += 4;
				X = *(Int16*)(pb + ix);
				ix += 2;
				Y = *(Int16*)(pb + ix);
				ix += 2;
				Width = *(Int16*)(pb + ix);
				ix += 2;
				Height = *(Int16*)(pb + ix);
				ix += 2;
				intype = *(Int16*)(pb + ix);
				ix += 2;
				nTextOffset = *(Int32*)(pb + ix);
				ix += 4;
			}
		}

	}
}

/*
 * The 80-byte header at the start of every packet in both directions. Besides the opcode and
 * dialog and control ids it carries counts and byte offsets that locate the control, font, colour
 * and text sections; the offsets count from the start of the packet, so PackStruct indexes the
 * whole received array with them. ToByte and FromByte mirror each other field by field in
 * declaration order, without padding and in native byte order.
 */
using System;
using Wts.MemOp;

namespace Wts.Structs
{
	internal class ProtoFld
	{
		/// <summary>
		/// Values for nOpCode; MakeControlPacket sets CODE_EXECEVENT itself.
		/// </summary>
		public const int CODE_BOOT = 1;
		public const int CODE_QUIT = 2;
		public const int CODE_LOADDLG = 3;
		public const int CODE_UNLOADDLG = 4;
		public const int CODE_EXECEVENT = 5;
		public const int CODE_PUTFILE = 14;
		/// <summary>
		/// 2 + 4 + 4 + 4 * 2 + 4 + 2 + 14 * 4 = 80; changing any field moves every offset after it
		/// and this size.
		/// </summary>
		public const int STRUCT_SIZE = 80;

		// index 0
		public Int16 nStructSize = STRUCT_SIZE;
		// index 2,4
		public Int32 nOpCode = 0;
		// index 6
		public UInt32 DialogId = 0;
		// index 10
		public Int16 nCtrlCurr = 0;
		// index 12
		public Int16 nCtrlPrev = 0;
		// index 14
		public Int16 nCtrlNext = 0;
		// index 16
		public Int16 nDirection = 0;
		// index 18, 20,   
		public Int32 nUnionVar = 0;
		// index 22
		public Int16 nExecCmd = 0;
		// index 24, 26
		public Int32 nExecItems = 0;
		// index 28, 30
		public Int32 nOffsetFuncKey = 0;
		// index 32, 34
		public Int32 nOffsetComEvent = 0;
		// index 36, 38
		public Int32 nOffsetControls = 0;
		// index 40, 42
		public Int32 nControls = 0;
		// index 44, 46
		public Int32 nOffsetFonts = 0;
		// index 48, 50
		public Int32 nFonts = 0;
		// index 52, 54
		public Int32 nOffsetColors = 0;
		// index 56, 58
		public Int32 nColors = 0;
		// index 60, 62
		public Int32 nOffsetGridCtrl = 0;
		// index 64, 66
		public Int32 nGridRows = 0;
		// index 68, 70
		public Int32 nMenuCmd = 0;
		// index 72, 74
		public Int32 nMenuItems = 0;
		// index 76, 78
		public Int32 nOffsetTexts = 0;

		
		public unsafe Byte[] ToByte()
		{			
			Byte[] r = new Byte[STRUCT_SIZE];

			// nStructSize is reset to 80 before writing, so whatever the caller stored there is
			// not sent.
			nStructSize=STRUCT_SIZE;

			fixed(Byte* pb = &r[0])
			{
				int ix = 0;
				*(Int16*)(pb + ix) = nStructSize;
				ix += 2;
				*(Int32*)(pb+ix) = nOpCode;
				ix += 4;
				*(Int32*)(pb+ix) = (Int32) DialogId;
				ix += 4;
				*(Int16*)(pb+ix) = nCtrlCurr;
				ix += 2;
				*(Int16*)(pb+ix) = nCtrlPrev;
				ix += 2;
				*(Int16*)(pb+ix) = nCtrlNext;
				ix += 2;
				*(Int16*)(pb+ix) = nDirection;
				ix += 2;
				*(Int32*)(pb+ix) = nUnionVar;
				ix += 4;
				*(Int16*)(pb+ix) = nExecCmd;
				ix += 2;
				*(Int32*)(pb+ix) = nExecItems;
				ix += 4;
				*(Int32*)(pb+ix) = nOffsetFuncKey;
				ix += 4;
				*(Int32*)(pb+ix) = nOffsetComEvent;
				ix += 4;
				*(Int32*)(pb+ix) = nOffsetControls;
				ix += 4;
				*(Int32*)(pb+ix) = nControls;
				ix += 4;
				*(Int32*)(pb+ix) = nOffsetFonts;
				ix += 4;
				*(Int32*)(pb+ix) = nFonts;
				ix += 4;
				*(Int32*)(pb+ix) = nOffsetColors;
				ix += 4;
				*(Int32*)(pb+ix) = nColors;
				ix += 4;
				*(Int32*)(pb+ix) = nOffsetGridCtrl;
				ix += 4;
				*(Int32*)(pb+ix) = nGridRows;
				ix += 4;
				*(Int32*)(pb+ix) = nMenuCmd;
				ix += 4;
				*(Int32*)(pb+ix) = nMenuItems;
				ix += 4;
				*(Int32*)(pb+ix) = nOffsetTexts;
				ix += 4;
			}
			return r;
		}

		/// <summary>
		/// data must hold at least 80 bytes; ParseResult supplies a zero-padded 80-byte copy.
		/// </summary>
		public unsafe void FromByte(Byte[] data)
		{
			fixed(Byte* pb = &data[0])
			{
				int ix = 0;
				nStructSize = *(Int16*)(pb + ix);
				ix += 2;
				nOpCode = *(Int32*)(pb + ix);
				ix += 4;
				DialogId = *(UInt32*)(pb + ix);
				ix += 4;
				nCtrlCurr = *(Int16*)(pb + ix);
				ix += 2;
				nCtrlPrev = *(Int16*)(pb + ix);
				ix += 2;
				nCtrlNext = *(Int16*)(pb + ix);
				ix += 2;
				nDirection = *(Int16*)(pb + ix);
				ix += 2;
				nUnionVar = *(Int32*)(pb + ix);
				ix += 4;
				nExecCmd = *(Int16*)(pb + ix);
				ix += 2;
				nExecItems = *(Int32*)(pb + ix);
				ix += 4;
				nOffsetFuncKey = *(Int32*)(pb + ix);
				ix += 4;
				nOffsetComEvent = *(Int32*)(pb + ix);
				ix += 4;
				nOffsetControls = *(Int32*)(pb + ix);
				ix += 4;
				nControls = *(Int32*)(pb + ix);
				ix += 4;
				nOffsetFonts = *(Int32*)(pb + ix);
				ix += 4;
				nFonts = *(Int32*)(pb + ix);
				ix += 4;
				nOffsetColors = *(Int32*)(pb + ix);
				ix += 4;
				nColors = *(Int32*)(pb + ix);
				ix += 4;
				nOffsetGridCtrl = *(Int32*)(pb + ix);
				ix += 4;
				nGridRows = *(Int32*)(pb + ix);
				ix += 4;
				nMenuCmd = *(Int32*)(pb + ix);
				ix += 4;
				nMenuItems = *(Int32*)(pb + ix);
				ix += 4;
				nOffsetTexts = *(Int32*)(pb + ix);
				ix += 4;
			}
		}

		/// <summary>
		/// Reads the zero-terminated message at nOffsetTexts within the whole packet, so FromByte
		/// must have run on the same data first. A negative offset returns ""; an offset at or past
		/// the end finds no bytes, MemCopy returns early on the empty buffer and ToText also gives
		/// "".
		/// </summary>
		public String GetErrMsg(Byte[] data)
		{
			if (nOffsetTexts >= 0)
			{
				int n = 0;
				int i = 0;
				for (i = nOffsetTexts; ((i<data.Length) && (data[i] != 0)); i++)
					n++;
				// nu vet vi antal bytes i ansi strängen
				Byte[] b = new Byte[n];
				PackStruct.MemCopy(data, nOffsetTexts, b, 0, n);
				return CvtAnsiToString.ToText(b);
			}
			else
				return "";
		}

	}

}

/*
 * Describes one dialog control: a 30-byte wire record plus its decoded text and links to the
 * mobile page controls that show it. PackStruct.GetControls fills it from a reply, and bModified
 * with dwStateLow and dwStateHigh decide whether and how MakeControlPacket sends it back as a
 * ControlData.
 */
using System;
using System.Web.UI.MobileControls;
using Wts.MemOp;

namespace Wts.Structs
{
	internal class WtsControl
	{
		/// <summary>
		/// nType 2, nParentID 4, nCtrlID, X, Y, Width, Height 2 each, dwFlags1 4, nFont and the two
		/// colour indexes 2 each, nTextOffset 4: 30 bytes. The fields after nTextOffset are not
		/// part of the record.
		/// </summary>
		public const int STRUCT_SIZE = 30;
		public Int16 nType = 0;
		public UInt32 nParentID = 0;
		public Int16 nCtrlID = 0;
		public Int16 X = 0;
		public Int16 Y = 0;
		public Int16 Width = 0;
		public Int16 Height = 0;

		public Int32 dwFlags1 = 0;
		public Int16 nFont = 0;
		public Int16 BackColorIndex = 0;
		public Int16 ForeColorIndex = 0;

		public Int32 nTextOffset = 0;
		public string sText = "";

		/// <summary>
		/// Only controls with this set are packed by MakeControlPacket, and their state goes out as
		/// MAKELONG(dwStateLow, dwStateHigh).
		/// </summary>
		public bool bModified = false;
		public Int16 dwStateLow = 0;
		public Int16 dwStateHigh = 0;
		public bool bVisible = true;
		public int nCurSel = -1;

		// pekare efter mobilspecifika kontroller
		public TextBox TextBoxControl;
		public Label LabelControl;
		public TextView TextViewControl;
		public Command CommandButton;
		public List list;
		public Image image;
		public PhoneCall phone;
		public SelectionList combo;
		public SelectionList check;
		public Link link;

		public unsafe Byte[] ToByte()
		{			
			Byte[] r = new Byte[STRUCT_SIZE];

			fixed(Byte* pb = &r[0])
			{
				int ix = 0;
				*(Int16*)(pb + ix) = nType;
				ix += 2;
				*(Int32*)(pb+ix) = (Int32) nParentID;
				ix += 4;
				*(Int16*)(pb+ix) = nCtrlID;
				ix += 2;
				*(Int16*)(pb+ix) = X;
				ix += 2;
				*(Int16*)(pb+ix) = Y;
				ix += 2;
				*(Int16*)(pb+ix) = Width;
				ix += 2;
				*(Int16*)(pb+ix) = Height;
				ix += 2;
				*(Int32*)(pb+ix) = dwFlags1;
				ix += 4;
				*(Int16*)(pb+ix) = nFont;
				ix += 2;
				*(Int16*)(pb+ix) = BackColorIndex;
				ix += 2;
				*(Int16*)(pb+ix) = ForeColorIndex;
				ix += 2;
				*(Int32*)(pb+ix) = nTextOffset;
				ix += 4;
			}
			return r;
		}

		/// <summary>
		/// data holds one 30-byte record, and nTextOffset counts from the start of textblock, the
		/// text section GetControls cut out of the packet. A negative nTextOffset leaves sText as
		/// it was; otherwise sText becomes the zero-terminated string at that offset, or "" when
		/// the offset is at or past the end of textblock.
		/// </summary>
		public unsafe void FromByte(Byte[] data, Byte[] textblock)
		{
			fixed(Byte* pb = &data[0])
			{
				int ix = 0;
				nType = *(Int16*)(pb + ix);
				ix += 2;
				nParentID = *(UInt32*)(pb + ix);
				ix += 4;
				nCtrlID = *(Int16*)(pb + ix);
				ix += 2;
				X = *(Int16*)(pb + ix);
				ix += 2;
				Y = *(Int16*)(pb + ix);
				ix += 2;
				Width = *(Int16*)(pb + ix);
				ix += 2;
				Height = *(Int16*)(pb + ix);
				ix += 2;
				dwFlags1 = *(Int32*)(pb + ix);
				ix += 4;
				nFont = *(Int16*)(pb + ix);
				ix += 2;
				BackColorIndex = *(Int16*)(pb + ix);
				ix += 2;
				ForeColorIndex = *(Int16*)(pb + ix);
				ix += 2;
				nTextOffset = *(Int32*)(pb + ix);
				ix += 4;
			}
			// textsträngen ska extraheras ur textblocket
			if (nTextOffset >= 0)
			{
				int n = 0;
				int i = 0;
				for (i = nTextOffset; ((i<textblock.Length) && (textblock[i] != 0)); i++)
					n++;
				// nu vet vi antal bytes i ansi strängen
				Byte[] b = new Byte[n];
				PackStruct.MemCopy(textblock, nTextOffset, b, 0, n);
				sText = CvtAnsiToString.ToText(b);
			}
		}

	}

}

/*
 * Converts between the fixed-layout binary records of the Wts protocol and their Structs classes,
 * and assembles and splits whole packets. Every packet starts with an 80-byte ProtoFld header
 * whose count and offset fields locate the records and the text block that follow it, so the Get
 * and Extract methods are given a parsed header (see ParseResult) and index the same byte array
 * with its offsets. All copying goes through MemCopy, which logs range problems through
 * Mobile.TerminalPage.ErrorString instead of throwing and zero-fills whatever the source cannot
 * supply. CvtAnsiToString maps bytes to chars one to one for the zero-terminated strings inside
 * these records.
 */
using System;
using System.Web.UI.MobileControls;

namespace Wts.MemOp
{
	// class with API access

	internal class PackStruct
	{
		/// <summary>
		/// Copies count bytes from src at srcIndex into dst at dstIndex. Null arrays, a negative
		/// count or a dstIndex outside dst are logged and nothing is written; a count that runs
		/// past the end of dst is logged and cut down to fit. If src has fewer than count bytes
		/// left, the rest is filled with zeros: src of 5 bytes, srcIndex 0 and count 8 copies 5
		/// bytes and writes 3 zeros.
		/// </summary>
		public static unsafe void MemCopy(byte[] src, int srcIndex, byte[] dst, int dstIndex, int count)
		{ 
			if (src == null)
			{
				Mobile.TerminalPage.ErrorString("src == null ***************"); 
				return;
			} 
			if (dst == null)
			{
				Mobile.TerminalPage.ErrorString("dst == null ***************"); 
				return;
			} 

			if ((count < 0) || (dstIndex < 0) || (dstIndex > dst.Length))
			{
				Mobile.TerminalPage.ErrorString("dstIndex/count out of range ***************");
				Mobile.TerminalPage.ErrorString(dst.Length.ToString()+" "+dstIndex.ToString()+" "+count.ToString());
				return;
			}

			if ( dst.Length - dstIndex < count )
			{
				Mobile.TerminalPage.ErrorString("dst.Length < dstIndex + count ***************");
				Mobile.TerminalPage.ErrorString(dst.Length.ToString()+" "+dstIndex.ToString()+" "+count.ToString());
				count = dst.Length - dstIndex;
			}
          
			int i;
			// srclen is how many bytes src can really give, clamped to 0..count; a negative or too
			// large srcIndex gives 0, so the whole range is zero-filled.
			int srclen = src.Length - srcIndex;
			if ((srcIndex < 0) || (srclen < 0)) srclen = 0;
			if (srclen>count) srclen=count;
			// Taking &array[0] fails on a zero-length array, so either array being empty returns
			// here and dst gets no zero fill at all.
			if ((dst.Length <= 0)||(src.Length <= 0)) return;
			fixed (byte* pbSrc = &src[0], pbDst = &dst[0])
			{
				byte* ps = pbSrc;
				byte* pd = pbDst;
				pd += dstIndex;
				ps += srcIndex;

				for (i = 0; i < srclen; i++)
				{
					*pd = *ps;
					pd++;
					ps++;
				}
				// käll-bufferten har nu slut, fyll med nollor
				for ( ; i < count; i++)
				{
					*pd = 0;
					pd++;
				}
			}
		}

		/// <summary>
		/// The boot packet is the header immediately followed by the BootDesc record, 80 + 1118 =
		/// 1198 bytes.
		/// </summary>
		public Byte[] MakeBootPacket(Structs.ProtoFld p, Structs.BootDesc b)
		{
			Byte[] o = new Byte[Structs.ProtoFld.STRUCT_SIZE + Structs.BootDesc.STRUCT_SIZE];
			Byte[] pd = p.ToByte();
			Byte[] bd = b.ToByte();
			MemCopy(pd, 0, o, 0, Structs.ProtoFld.STRUCT_SIZE);
			MemCopy(bd, 0 , o, Structs.ProtoFld.STRUCT_SIZE, Structs.BootDesc.STRUCT_SIZE);
			return o;
		}

		/// <summary>
		/// The disconnect packet is the 80-byte header alone; the opcode already in p is sent as it
		/// is.
		/// </summary>
		public Byte[] MakeDisconnectPacket(Structs.ProtoFld p)
		{
			Byte[] o = new Byte[Structs.ProtoFld.STRUCT_SIZE];
			Byte[] pd = p.ToByte();
			MemCopy(pd, 0, o, 0, Structs.ProtoFld.STRUCT_SIZE);
			return o;
		}

		/// <summary>
		/// Packs two 16-bit halves into one int, nLow in bits 0–15 and nHigh in bits 16–31:
		/// MAKELONG(0x0001, 0x0002) gives 0x00020001. Callers cast the Int16 state halves to ushort
		/// first, so a half of -1 becomes 0xFFFF instead of sign-extending over the high half.
		/// </summary>
		public int MAKELONG(ushort nLow, ushort nHigh)
		{
			return nLow | (nHigh << 16);
		}

		/// <summary>
		/// Colour values hold red in the low byte, green in bits 8–15 and blue in bits 16–23:
		/// 0x00336699 gives R 0x99, G 0x66, B 0x33.
		/// </summary>
		public static Byte GetRValue(UInt64 rgb)
		{
			return (Byte)(rgb);
		}

		public static Byte GetGValue(UInt64 rgb)
		{
			return (Byte)(rgb >> 8);
		}
	
		public static Byte GetBValue(UInt64 rgb)
		{
			return (Byte)(rgb >> 16);
		}

		/// <summary>
		/// Upper 16 bits of a 32-bit value: 0x00020001 gives 2.
		/// </summary>
		public static UInt16 HIWORD(UInt32 nValue)
		{
			return (UInt16) (nValue >> 16);
		}


		/// <summary>
		/// Builds an exec-event packet: header, then the 12-byte Event, then one 20-byte
		/// ControlData for each control with bModified set, then btTexts as given. With two
		/// modified controls and 10 text bytes the packet is 10 + 80 + 12 + 40 = 142 bytes,
		/// controls start at 92 and texts at 132. The header p is changed in place (opcode, sizes,
		/// count and offsets), so the caller sees those values afterwards.
		/// </summary>
		public Byte[] MakeControlPacket(Structs.ProtoFld p, Structs.Event e, Structs.WtsControl[] controls, Byte[] btTexts)
		{
			int len = btTexts.Length;
			int cntr = 0;
			int i;

			// antal kontroller som innehåller ändringsflaggan är de som skall packas
			for (i = 0; i < controls.Length; i++)
			{
				if (controls[i].bModified)
					cntr++;
			}

			// bygg upp packet med kontrollblock
			Structs.ControlData cd = new Structs.ControlData();
			// One ControlData is reused for every control because each is serialised into bc
			// before its fields are overwritten; its X, Y, Width, Height and intype stay 0.
			Byte[] bc = new Byte[cntr*Structs.ControlData.STRUCT_SIZE];
			int offs = 0;
			for (i = 0; i < controls.Length; i++)
			{
				if (controls[i].bModified)
				{
					cd.ControlId = controls[i].nCtrlID;
					cd.nTextOffset = controls[i].nTextOffset;
					cd.dwState = MAKELONG((ushort) controls[i].dwStateLow, (ushort)controls[i].dwStateHigh);
					MemCopy(cd.ToByte(), 0, bc, offs, Structs.ControlData.STRUCT_SIZE);
					offs += Structs.ControlData.STRUCT_SIZE;
				}
			}

			// det totala packet blir då trunchad proto + event + nkontroller * 20 + ev textblock
			len += Structs.ProtoFld.STRUCT_SIZE;
			len += Structs.Event.STRUCT_SIZE;
			len += Structs.ControlData.STRUCT_SIZE * cntr;
			Byte[] b = new Byte[len];

			// bygg upp kommando
			p.nOpCode = Structs.ProtoFld.CODE_EXECEVENT;
			// nUnionVar and nStructSize are both set to the header size, 80.
			p.nStructSize = (Int16)(p.nUnionVar = Structs.ProtoFld.STRUCT_SIZE);
			p.nControls = cntr;
			p.nOffsetControls = Structs.ProtoFld.STRUCT_SIZE + Structs.Event.STRUCT_SIZE;
			p.nOffsetTexts = Structs.ProtoFld.STRUCT_SIZE + Structs.Event.STRUCT_SIZE + offs;
			MemCopy(p.ToByte(), 0, b, 0, Structs.ProtoFld.STRUCT_SIZE);
			MemCopy(e.ToByte(), 0, b, Structs.ProtoFld.STRUCT_SIZE, Structs.Event.STRUCT_SIZE);
			// offs now equals cntr * 20, the length of the control block.
			MemCopy(bc, 0, b, p.nOffsetControls, offs);
			MemCopy(btTexts, 0, b, p.nOffsetTexts, btTexts.Length);
			
			return b;
		}

		/// <summary>
		/// Reads p.nControls 20-byte ControlData records starting at p.nOffsetControls in btData.
		/// The scratch buffer bb can be reused because FromByte copies the values out; bytes past
		/// the end of btData read as zeros through MemCopy's padding.
		/// </summary>
		public Structs.ControlData[] ExtractControls(Structs.ProtoFld p, Byte[] btData)
		{
			Structs.ControlData[] cd = new Structs.ControlData[p.nControls];
			Byte[] bb = new Byte[Structs.ControlData.STRUCT_SIZE];
			int offs = p.nOffsetControls;
			for (int i = 0; i < p.nControls; i++)
			{
				MemCopy(btData, offs, bb, 0, Structs.ControlData.STRUCT_SIZE);
				Structs.ControlData cd2 = new Structs.ControlData();
				cd2.FromByte(bb);
				cd[i] = cd2;
				offs += Structs.ControlData.STRUCT_SIZE;
			}
			return cd;
		}

		/// <summary>
		/// The LoadDesc record is read at the offset held in p.nExecCmd, not straight after the
		/// header.
		/// </summary>
		public Structs.LoadDesc ExtractLoadPacket(Structs.ProtoFld p, Byte[] btSrc)
		{
			Structs.LoadDesc ld = new Structs.LoadDesc();
			Byte[] bd = new Byte[Structs.LoadDesc.STRUCT_SIZE];
			MemCopy(btSrc, p.nExecCmd, bd, 0, Structs.LoadDesc.STRUCT_SIZE);
			ld.FromByte(bd);
			return ld;
		}

		/// <summary>
		/// The load packet is the header followed by the LoadDesc, 80 + 220 = 300 bytes.
		/// </summary>
		public Byte[] MakeLoadPacket(Structs.ProtoFld p, Structs.LoadDesc l)
		{
			Byte[] b = new Byte[Structs.ProtoFld.STRUCT_SIZE+Structs.LoadDesc.STRUCT_SIZE];
			Byte[] pd = p.ToByte();
			Byte[] ld = l.ToByte();
			MemCopy(pd, 0, b, 0, Structs.ProtoFld.STRUCT_SIZE);
			MemCopy(ld, 0 , b, Structs.ProtoFld.STRUCT_SIZE, Structs.LoadDesc.STRUCT_SIZE);
			return b;
		}


		/// <summary>
		/// Decodes the first 80 bytes of a reply into a ProtoFld; a shorter reply is zero-padded
		/// first, so missing fields read as 0.
		/// </summary>
		public Structs.ProtoFld ParseResult(Byte[] btResult)
		{
			Structs.ProtoFld p = new Structs.ProtoFld();
			Byte[] bp = new Byte[Structs.ProtoFld.STRUCT_SIZE];
			MemCopy(btResult, 0, bp, 0, Structs.ProtoFld.STRUCT_SIZE);
			p.FromByte (bp);
			return p;
		}

		/// <summary>
		/// Reads pf.nFonts 38-byte font records from pf.nOffsetFonts, an offset from the start of
		/// btResult, the same array the header came from. GetColors does the same for 6-byte colour
		/// records.
		/// </summary>
		public Structs.WtsFont[] GetFonts(Structs.ProtoFld pf, Byte[] btResult)
		{
			Structs.WtsFont[] w = new Structs.WtsFont[pf.nFonts];
			Byte[] b = new Byte[Structs.WtsFont.STRUCT_SIZE];
			int pos = 0;
			for (int i = 0; i < pf.nFonts; i++)
			{
				MemCopy(btResult, pf.nOffsetFonts + pos, b, 0, Structs.WtsFont.STRUCT_SIZE);
				Structs.WtsFont wf = new Structs.WtsFont();
				wf.FromByte (b);
				w[i] = wf;
				pos += Structs.WtsFont.STRUCT_SIZE;
			}
			return w;
		}

		public Structs.WtsColor[] GetColors(Structs.ProtoFld pf, Byte[] btResult)
		{
			Structs.WtsColor[] w = new Structs.WtsColor[pf.nColors];
			Byte[] b = new Byte[Structs.WtsColor.STRUCT_SIZE];
			int pos = 0;
			for (int i = 0; i < pf.nColors; i++)
			{
				MemCopy(btResult, pf.nOffsetColors + pos, b, 0, Structs.WtsColor.STRUCT_SIZE);
				Structs.WtsColor wc = new Structs.WtsColor();
				wc.FromByte (b);
				w[i] = wc;
				pos += Structs.WtsColor.STRUCT_SIZE;
			}
			return w;
		}

		/// <summary>
		/// The text block is everything from pf.nOffsetTexts to the end of btResult and is copied
		/// once; each 30-byte control record then resolves its own nTextOffset against that block,
		/// not against btResult. If nOffsetTexts is at or past the end, cb stays null.
		/// </summary>
		public Structs.WtsControl[] GetControls(Structs.ProtoFld pf, Byte[] btResult)
		{
			Structs.WtsControl[] w = new Structs.WtsControl[pf.nControls];
			Byte[] b = new Byte[Structs.WtsControl.STRUCT_SIZE];
			Byte[] cb = null;
			int pos = 0;
			int lclen = btResult.Length - pf.nOffsetTexts;
			if (lclen > 0)
			{
				cb = new Byte[lclen];
				MemCopy(btResult, pf.nOffsetTexts, cb, 0,  lclen);
			}
			for (int i = 0; i < pf.nControls; i++)
			{
				MemCopy(btResult, pf.nOffsetControls + pos, b, 0, Structs.WtsControl.STRUCT_SIZE);
				Structs.WtsControl wc = new Structs.WtsControl();
				wc.FromByte (b, cb);
				w[i] = wc;
				pos += Structs.WtsControl.STRUCT_SIZE;
			}
			return w;
		}

		/// <summary>
		/// Reads a list stored at nTextOffset as a 4-byte item count in native byte order followed
		/// by that many zero-terminated strings back to back. On a little-endian machine 02 00 00
		/// 00 'A' 'B' 00 'C' 00 gives {"AB", "C"}. A negative offset, or fewer than 4 bytes left at
		/// it, gives an empty array.
		/// </summary>
		public static String[] ExtractListItems(int nTextOffset, Byte[] btTexts)
		{ 
			String[] ret;
			if ((nTextOffset < 0) || (nTextOffset > btTexts.Length - 4))
				return new String[0];
			unsafe
			{
				fixed (Byte* bt = &btTexts[0])
				{
					int cnt, k;
					int offs = nTextOffset;
					cnt = *(int*)(bt + offs);
					offs += 4;
					ret = new String[cnt];
					for (int i = 0; i < cnt; i++)
					{
						// extrahera en ansi-sträng
						int n = 0;
						for (k = offs; ((k < btTexts.Length) && (bt[k] != 0)); k++)
							n++;
						Byte[] b = new Byte[n];
						MemCopy(btTexts, offs, b, 0, n);
						ret[i] = CvtAnsiToString.ToText(b);
						// Steps over the string and its terminating zero to the next item.
						offs += n + 1;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Same layout as ExtractListItems, except that UNI_DESCRIPTION (35) bytes follow the count
		/// and are skipped before the first item.
		/// </summary>
		public static String[] ExtractComboItems(int nTextOffset, Byte[] btTexts)
		{ 
			String[] ret;
			if ((nTextOffset < 0) || (nTextOffset > btTexts.Length - 4))
				return new String[0];
			unsafe
			{
				fixed (Byte* bt = &btTexts[0])
				{
					int cnt, k;
					int offs = nTextOffset;
					// lägg förbi 4 byte med antal items
					cnt = *(int*)(bt + offs);
					offs += 4;
					// lägg förbi 35 bytes med description default samt zero terminator
					offs += Structs.Generic.UNI_DESCRIPTION;
					ret = new String[cnt];
					for (int i = 0; i < cnt; i++)
					{
						// extrahera en ansi-sträng
						int n = 0;
						for (k = offs; ((k < btTexts.Length) && (bt[k] != 0)); k++)
							n++;
						Byte[] b = new Byte[n];
						MemCopy(btTexts, offs, b, 0, n);
						ret[i] = CvtAnsiToString.ToText(b);
						offs += n + 1;
					}
				}
			}
			return ret;
		}


	}

	/// <summary>
	/// Byte and char conversion with exactly one char per byte, used for the zero-terminated text
	/// fields of the protocol records.
	/// </summary>
	internal class CvtAnsiToString
	{
		/// <summary>
		/// Stops at the first zero byte or the end of b, and each byte becomes the char with the
		/// same numeric value: {0x41, 0x42, 0, 0x43} gives "AB".
		/// </summary>
		public static String ToText(Byte[] b)
		{
			int i;
			for (i = 0; ((i<b.Length) && (b[i] != 0)); i++)
			{
			}
			// nu vet vi antal bytes i ansi strängen
			Char[] ch = new Char[i];
			for (i = 0; (i < ch.Length) && (b[i] != 0); i++)
				ch[i] = (Char) b[i];

			
			return new String(ch);
		}

		/// <summary>
		/// Keeps only the low 8 bits of each char and adds no terminator; fixed-width fields get
		/// their trailing zeros from MemCopy's padding.
		/// </summary>
		public static Byte[] ToBytes(Char[] c)
		{
			Byte[] br;
			int i;
			int cnt = c.GetLength(0);
			br = new Byte[cnt];
			for (i = 0; i < cnt; i++)
				br[i] = (Byte)c[i];
			return br;
		}

		/// <summary>
		/// Each carriage return becomes a space and each line feed is dropped: "a\r\nb" gives "a
		/// b".
		/// </summary>
		public static String StripCRLF(String s)
		{
			int i;
			int len = s.Length;
			String sr = "";
			for (i = 0; i < len; i++)
				if (s[i] == '\r')
					sr += " ";
				else if (s[i] != '\n')
					sr += s[i];
			return sr;
		}
	}

}

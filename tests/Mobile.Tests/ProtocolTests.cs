/*
 * Tests the packing and parsing of the application server protocol without the pages. An event
 * packet is built from controls and texts and parsed back, and load replies are built by hand byte
 * by byte, then read as fonts, colors and controls. Error opcodes, list and combo items, MemCopy
 * bounds and encryption are checked alone. A local TCP listener serves a reply that needs more
 * than one read.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Wts.Connect;
using Wts.MemOp;
using Wts.Structs;
using Xunit;

namespace Mobile.Tests
{
	/// <summary>Packning och tolkning av protokollet i src/Wts.</summary>
	public class ProtocolTests
	{
		[Fact]
		public void EventPacketCarriesOnlyModifiedControls()
		{
			// Only the two modified controls go into the packet; the control 12 has no changes and
			// is left out.
			WtsControl text = new WtsControl { nCtrlID = 10, bModified = true, nTextOffset = 0 };
			WtsControl check = new WtsControl { nCtrlID = 11, bModified = true, nTextOffset = -1, dwStateLow = ControlData.CTRL_SELMASK, dwStateHigh = 1 };
			WtsControl same = new WtsControl { nCtrlID = 12 };
			Event ev = new Event { WParam = 50, LParam = 1, uiMsg = Generic.WM_COMMAND };
			PackStruct p = new PackStruct();
			byte[] b = p.MakeControlPacket(new ProtoFld { DialogId = 7 }, ev, new WtsControl[] { text, same, check }, Encoding.ASCII.GetBytes("abc\0"));

			// 80 header bytes, a 12-byte event, two 20-byte controls and 4 text bytes make 136;
			// controls start at 80 + 12 = 92 and texts at 92 + 40 = 132.
			Assert.Equal(80 + 12 + 2 * 20 + 4, b.Length);
			ProtoFld pf = p.ParseResult(b);
			Assert.Equal(ProtoFld.CODE_EXECEVENT, pf.nOpCode);
			Assert.Equal(7u, pf.DialogId);
			Assert.Equal(2, pf.nControls);
			Assert.Equal(92, pf.nOffsetControls);
			Assert.Equal(132, pf.nOffsetTexts);
			Assert.Equal(50, BitConverter.ToInt32(b, 80));
			Assert.Equal(Generic.WM_COMMAND, BitConverter.ToInt32(b, 88));
			ControlData[] cd = p.ExtractControls(pf, b);
			Assert.Equal(new int[] { 10, 0, 0 }, new int[] { cd[0].ControlId, cd[0].nTextOffset, cd[0].dwState });
			// The second control keeps text offset -1, and its state has dwStateHigh 1 in the high
			// word, giving 0x10004.
			Assert.Equal(new int[] { 11, -1, 0x10004 }, new int[] { cd[1].ControlId, cd[1].nTextOffset, cd[1].dwState });
			Assert.Equal("abc", CvtAnsiToString.ToText(new byte[] { b[132], b[133], b[134], b[135] }));
		}

		[Fact]
		public void ListAndComboItemsAreCountedZeroEndedStrings()
		{
			// The item count 2 sits as a little-endian int at offset 1, followed by zero-ended
			// items, so reading from offset 1 gives "a" and "bc".
			byte[] list = new byte[] { 0, 2, 0, 0, 0, (byte) 'a', 0, (byte) 'b', (byte) 'c', 0 };
			Assert.Equal(new string[] { "a", "bc" }, PackStruct.ExtractListItems(1, list));
			// The combo count 1 is at offset 0. Only "y", at 4 + UNI_DESCRIPTION, comes back, so
			// the 'x' at offset 4 is not the item text.
			byte[] combo = new byte[4 + Generic.UNI_DESCRIPTION + 2];
			combo[0] = 1;
			combo[4] = (byte) 'x';
			combo[4 + Generic.UNI_DESCRIPTION] = (byte) 'y';
			Assert.Equal(new string[] { "y" }, PackStruct.ExtractComboItems(0, combo));
			// A negative offset, or one too close to the end to hold a count, gives no items.
			Assert.Empty(PackStruct.ExtractListItems(-1, list));
			Assert.Empty(PackStruct.ExtractComboItems(list.Length - 3, list));
		}

		[Fact]
		public void LoadReplyGivesControlsWithTextsFontsAndColors()
		{
			// 160 bytes: header 80, one 38-byte font at 80, one 6-byte color at 118, one 30-byte
			// control at 124 and 6 text bytes at 154.
			byte[] b = new byte[80 + 38 + 6 + 30 + 6];
			ProtoFld pf = new ProtoFld { nFonts = 1, nOffsetFonts = 80, nColors = 1, nOffsetColors = 118, nControls = 1, nOffsetControls = 124, nOffsetTexts = 154 };
			pf.ToByte().CopyTo(b, 0);
			b[80] = 3;
			Encoding.ASCII.GetBytes("Arial").CopyTo(b, 82);
			b[116] = 2;
			b[118] = 5;
			new byte[] { 0x10, 0x20, 0x30 }.CopyTo(b, 120);
			BitConverter.GetBytes((short) Generic.FM_TYPE_TEXT).CopyTo(b, 124);
			b[130] = 42;
			// The control's byte at 150 points 2 bytes into the texts "x\0hej\0", so its text is
			// "hej".
			b[150] = 2;
			Encoding.ASCII.GetBytes("x\0hej\0").CopyTo(b, 154);
			PackStruct p = new PackStruct();
			WtsFont f = p.GetFonts(pf, b)[0];
			WtsColor c = p.GetColors(pf, b)[0];
			WtsControl w = p.GetControls(pf, b)[0];
			Assert.Equal(new object[] { 3, "Arial", 2 }, new object[] { (int) f.FontId, f.sFamily, (int) f.wFlags });
			Assert.Equal(new int[] { 5, 0x10, 0x20, 0x30 }, new int[] { c.ColorId, c.red, c.green, c.blue });
			Assert.Equal(new object[] { Generic.FM_TYPE_TEXT, 42, "hej" }, new object[] { (int) w.nType, (int) w.nCtrlID, w.sText });
		}

		[Fact]
		public void ErrorMessageAndOpCodeHighWord()
		{
			byte[] b = new byte[90];
			// The error code goes in the high word of the opcode and 5 in the low word; the
			// message is read from nOffsetTexts.
			ProtoFld pf = new ProtoFld { nOpCode = (Generic.WTSE_SYSTEM_ERROR << 16) | 5, nOffsetTexts = 80 };
			pf.ToByte().CopyTo(b, 0);
			Encoding.ASCII.GetBytes("Fel!").CopyTo(b, 80);
			pf = new PackStruct().ParseResult(b);
			Assert.Equal(Generic.WTSE_SYSTEM_ERROR, PackStruct.HIWORD((uint) pf.nOpCode));
			Assert.Equal("Fel!", pf.GetErrMsg(b));
			// MAKELONG puts 2 in the high word and 5 in the low word: 0x20005.
			Assert.Equal(0x20005, new PackStruct().MAKELONG(5, 2));
		}

		[Fact]
		public void MemCopyFillsWithZerosAndClipsToTheTarget()
		{
			byte[] dst = new byte[] { 9, 9, 9, 9 };
			// Asking for 3 bytes from a 2-byte source fills the rest with zero: {9,1,2,0}. Three
			// bytes at offset 2 of a 4-byte target are cut to 2: {9,1,5,6}.
			PackStruct.MemCopy(new byte[] { 1, 2 }, 0, dst, 1, 3);
			Assert.Equal(new byte[] { 9, 1, 2, 0 }, dst);
			PackStruct.MemCopy(new byte[] { 5, 6, 7 }, 0, dst, 2, 3);
			Assert.Equal(new byte[] { 9, 1, 5, 6 }, dst);
		}

		[Fact]
		public void CryptRoundTripsAndLeavesNonPrintableBytes()
		{
			byte[] plain = Encoding.ASCII.GetBytes("P\0Hej hopp 123\r\n");
			byte[] b = (byte[]) plain.Clone();
			new Wts.Crypt.Crypt("<crypt-key>".ToCharArray()).DoCrypt(b, b.Length, Wts.Crypt.Crypt.CR_ENCRYPT);
			Assert.NotEqual(plain, b);
			// The zero byte and the CR LF pair at offsets 1, 14 and 15 stay as they were after
			// encryption; decrypting with the same key gives back the plain bytes.
			Assert.Equal(new byte[] { 0, 13, 10 }, new byte[] { b[1], b[14], b[15] });
			new Wts.Crypt.Crypt("<crypt-key>".ToCharArray()).DoCrypt(b, b.Length, Wts.Crypt.Crypt.CR_DECRYPT);
			Assert.Equal(plain, b);
		}

		[Fact]
		public void ReplyLongerThanTheFirstReadIsReadToTheEnd()
		{
			// An 8-byte header whose bytes 1 to 7 hold the length 4996 in ASCII, followed by 4996
			// letters, so the reply cannot come in one short read.
			byte[] frame = new byte[8 + 4996];
			Encoding.ASCII.GetBytes("0004996").CopyTo(frame, 1);
			for (int i = 8; i < frame.Length; i++)
				frame[i] = (byte) ('a' + i % 26);
			// Port 0 lets the system choose a free port, which is then given to the connection.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			Task t = Task.Run(() => {
				using (TcpClient c = l.AcceptTcpClient())
				{
					c.GetStream().Read(new byte[88], 0, 88);
					c.GetStream().Write(frame, 0, frame.Length);
				}
			});
			WTSEConnect w = new WTSEConnect();
			w.SetINetAddr("127.0.0.1");
			w.SetPort(((IPEndPoint) l.LocalEndpoint).Port);
			byte[] r = w.Connect(new byte[80]);
			t.Wait();
			l.Stop();
			// The first 4996 bytes of the result must be the whole payload without the header.
			Assert.Equal(frame.Skip(8), r.Take(4996));
		}

		[Fact]
		public void StripCRLFTurnsLineBreaksIntoOneSpace()
		{
			// A CR LF pair turns into one space, not two.
			Assert.Equal("a b", CvtAnsiToString.StripCRLF("a\r\nb"));
		}
	}
}

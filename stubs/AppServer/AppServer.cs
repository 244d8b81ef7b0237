// Ersättning (stand-in) för programservern som go.aspx är terminal mot: portservern och motorn.
// Den riktiga programservern finns inte här. Den här kör dialoger ur textfiler bredvid programmet
// (*.d, se wlogin.d) och talar protokollet så som src/Wts/Connect läser och skriver det.
// Anrop: AppServer.exe port [loggfil]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Wts.Structs;

namespace AppServer
{
	/// <summary>En kontroll ur en dialogfil.</summary>
	class Ctrl
	{
		public int nType, nId, nParent, nFlags, nFont, nFore, nBack, nWidth;
		public string sText = "";
		public string sAction = "";
		public Dictionary<string, string> keys = new Dictionary<string, string>();
	}

	/// <summary>Dialog: typsnitt, färger och kontroller ur programnamn.d.</summary>
	class Dialog
	{
		public string sArgs;
		public List<string[]> fonts = new List<string[]>();
		public List<int[]> colors = new List<int[]>();
		public List<Ctrl> ctrls = new List<Ctrl>();

		static readonly Dictionary<string, int> s_types = new Dictionary<string, int> {
			{ "TEXT", Generic.FM_TYPE_TEXT }, { "DATA", Generic.FM_TYPE_DATA }, { "EDITM", Generic.FM_TYPE_EDITM },
			{ "BITMAP", Generic.FM_TYPE_BITMAP }, { "BITM3D", Generic.FM_TYPE_BITM3D }, { "PUSH", Generic.FM_TYPE_PUSH },
			{ "CHECK", Generic.FM_TYPE_CHECK }, { "COMBO", Generic.FM_TYPE_COMBO }, { "LISTBOX", Generic.FM_TYPE_LISTBOX } };

		// Rader: "font id punkter flaggor familj", "color id r g b" eller
		// "TYP id förälder flaggor typsnitt förgrund bakgrund bredd [nyckel=värde ...] [on=åtgärd] | text"
		public Dialog(string sFile, string sArgs)
		{
			this.sArgs = sArgs;
			foreach (string sLine in File.ReadAllLines(sFile))
			{
				if (sLine.Trim().Length == 0 || sLine.StartsWith("#"))
					continue;
				int nBar = sLine.IndexOf('|');
				string sHead = nBar < 0 ? sLine : sLine.Substring(0, nBar);
				string[] w = sHead.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (w[0] == "font")
					fonts.Add(w);
				else if (w[0] == "color")
					colors.Add(new int[] { Int32.Parse(w[1]), Int32.Parse(w[2]), Int32.Parse(w[3]), Int32.Parse(w[4]) });
				else
				{
					Ctrl c = new Ctrl();
					c.nType = s_types[w[0]];
					c.nId = Int32.Parse(w[1]);
					c.nParent = Int32.Parse(w[2]);
					c.nFlags = Convert.ToInt32(w[3], 16);
					c.nFont = Int32.Parse(w[4]);
					c.nFore = Int32.Parse(w[5]);
					c.nBack = Int32.Parse(w[6]);
					c.nWidth = Int32.Parse(w[7]);
					int nOn = sHead.IndexOf(" on=");
					if (nOn >= 0)
						c.sAction = sHead.Substring(nOn + 4).Trim();
					for (int i = 8; i < w.Length && !w[i].StartsWith("on="); i++)
					{
						int n = w[i].IndexOf('=');
						c.keys[n < 0 ? w[i] : w[i].Substring(0, n)] = n < 0 ? "" : w[i].Substring(n + 1);
					}
					if (nBar >= 0)
						c.sText = sLine.Substring(nBar + 1).Trim().Replace("\\r\\n", "\r\n");
					ctrls.Add(c);
				}
			}
		}

		public Ctrl Find(int nId)
		{
			return ctrls.Find(c => c.nId == nId);
		}
	}

	/// <summary>Bygger ett svar: ProtoFld först, sedan data och ett textblock.</summary>
	class Packet
	{
		public byte[] proto = new byte[ProtoFld.STRUCT_SIZE];
		public MemoryStream data = new MemoryStream();
		public MemoryStream texts = new MemoryStream();
		public static readonly Encoding Ansi = Encoding.GetEncoding("iso-8859-1");

		public Packet(int nOpCode)
		{
			Put16(proto, 0, ProtoFld.STRUCT_SIZE);
			Put32(proto, 2, nOpCode);
			Put32(proto, 18, ProtoFld.STRUCT_SIZE);
		}

		public static void Put16(byte[] b, int ix, int v) { BitConverter.GetBytes((short) v).CopyTo(b, ix); }
		public static void Put32(byte[] b, int ix, int v) { BitConverter.GetBytes(v).CopyTo(b, ix); }

		public static byte[] Str(string s, int nSize)
		{
			byte[] b = new byte[nSize];
			byte[] a = Ansi.GetBytes(s);
			Array.Copy(a, b, Math.Min(a.Length, nSize - 1));
			return b;
		}

		/// <summary>Lägg en nollavslutad text i textblocket; ger dess offset.</summary>
		public int AddText(string s)
		{
			int nOffset = (int) texts.Length;
			byte[] b = Ansi.GetBytes(s + "\0");
			texts.Write(b, 0, b.Length);
			return nOffset;
		}

		public void Add(byte[] b)
		{
			data.Write(b, 0, b.Length);
		}

		public byte[] ToBytes()
		{
			MemoryStream m = new MemoryStream();
			m.Write(proto, 0, proto.Length);
			data.WriteTo(m);
			texts.WriteTo(m);
			return m.ToArray();
		}
	}

	class Program
	{
		const string CRYPT_KEY = "<crypt-key>";		// Samma nyckel som klienten (MobileConnect.cs)
		const int FLAG_CRYPT = 0x02;
		const int FLAG_BLOCKCALL = 0x20;
		const int WM_INITDIALOG = Generic.WM_INITDIALOG;
		const int WM_COMMAND = Generic.WM_COMMAND;

		static string s_sDir;
		static string s_sLog;
		static int s_nDlgId = 0;
		static Dictionary<int, Dialog> s_dialogs = new Dictionary<int, Dialog>();

		static void Log(string s)
		{
			lock (s_dialogs)
			{
				Console.WriteLine(s);
				if (s_sLog != null)
					File.AppendAllText(s_sLog, s + "\n");
			}
		}

		static void Main(string[] args)
		{
			s_sDir = AppDomain.CurrentDomain.BaseDirectory;
			s_sLog = args.Length > 1 ? args[1] : null;
			TcpListener engine = new TcpListener(IPAddress.Loopback, 0);
			engine.Start();
			int nEnginePort = ((IPEndPoint) engine.LocalEndpoint).Port;
			TcpListener portServer = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
			portServer.Start();
			Log(String.Format("portserver {0}, motor {1}", args[0], nEnginePort));
			new Thread(() => {
				while (true)
				{
					try
					{
						using (TcpClient c = portServer.AcceptTcpClient())
						{
							NetworkStream s = c.GetStream();
							ReadFull(s, 10);
							byte[] b = Encoding.ASCII.GetBytes(nEnginePort.ToString());
							s.Write(b, 0, b.Length);
						}
					}
					catch (IOException e)
					{
						Log("portserver: " + e.Message);
					}
				}
			}) { IsBackground = true }.Start();
			while (true)
			{
				TcpClient c = engine.AcceptTcpClient();
				ThreadPool.QueueUserWorkItem(o => Serve(c));
			}
		}

		static byte[] ReadFull(Stream s, int n)
		{
			byte[] b = new byte[n];
			for (int i = 0; i < n; )
			{
				int r = s.Read(b, i, n - i);
				if (r <= 0)
					throw new IOException("Anslutningen stängdes");
				i += r;
			}
			return b;
		}

		/// <summary>Ram: flaggbyte, längden med 7 ASCII-siffror och datat, krypterat om flaggan 0x02 är satt.</summary>
		static byte[] ReadFrame(Stream s)
		{
			byte[] head = ReadFull(s, 8);
			byte[] b = ReadFull(s, Int32.Parse(Encoding.ASCII.GetString(head, 1, 7)));
			if ((head[0] & FLAG_CRYPT) == FLAG_CRYPT)
				new Wts.Crypt.Crypt(CRYPT_KEY.ToCharArray()).DoCrypt(b, b.Length, Wts.Crypt.Crypt.CR_DECRYPT);
			return b;
		}

		static void WriteFrame(Stream s, byte[] data, int nFlags)
		{
			byte[] b = new byte[8 + data.Length];
			Encoding.ASCII.GetBytes(data.Length.ToString().PadLeft(7, '0')).CopyTo(b, 1);
			b[0] = (byte) (nFlags | FLAG_CRYPT);
			byte[] e = (byte[]) data.Clone();
			new Wts.Crypt.Crypt(CRYPT_KEY.ToCharArray()).DoCrypt(e, e.Length, Wts.Crypt.Crypt.CR_ENCRYPT);
			e.CopyTo(b, 8);
			s.Write(b, 0, b.Length);
		}

		static void Serve(TcpClient c)
		{
			try
			{
				using (c)
				{
					NetworkStream s = c.GetStream();
					byte[] ans = Handle(ReadFrame(s), s);
					if (ans != null)
						WriteFrame(s, ans, 0);
					else
					{
						c.Client.LingerState = new LingerOption(true, 0);	// Bryt förbindelsen (RST) utan svar
						c.Client.Dispose();
					}
				}
			}
			catch (Exception e)
			{
				Log("fel: " + e.Message);
			}
		}

		static int I16(byte[] b, int ix) { return BitConverter.ToInt16(b, ix); }
		static int I32(byte[] b, int ix) { return BitConverter.ToInt32(b, ix); }

		static string Text(byte[] b, int ix, int nMax)
		{
			int n = 0;
			while (n < nMax && ix + n < b.Length && b[ix + n] != 0)
				n++;
			return Packet.Ansi.GetString(b, ix, n);
		}

		static byte[] Handle(byte[] req, Stream s)
		{
			int nOpCode = I32(req, 2);
			int nBase = ProtoFld.STRUCT_SIZE;
			switch (nOpCode)
			{
				case ProtoFld.CODE_BOOT:
					Log(String.Format("boot flaggor={0} enhet={1} adress={2}", I32(req, nBase), Text(req, nBase + 862, 128), Text(req, nBase + 990, 128)));
					return new Packet(ProtoFld.CODE_BOOT).ToBytes();
				case ProtoFld.CODE_QUIT:
					Log("quit");
					return new Packet(ProtoFld.CODE_QUIT).ToBytes();
				case ProtoFld.CODE_LOADDLG:
					return Load(Text(req, nBase + 8, LoadDesc.SHORT_PATH), Text(req, nBase + 68, LoadDesc.MAX_ARGSTRING), I32(req, nBase));
				case ProtoFld.CODE_EXECEVENT:
					return Event(req, s);
			}
			Log("okänd op " + nOpCode);
			return Error("Okänd op " + nOpCode);
		}

		static byte[] Error(string sMsg)
		{
			Packet p = new Packet((Generic.WTSE_SYSTEM_ERROR << 16) | ProtoFld.CODE_EXECEVENT);
			Packet.Put32(p.proto, 76, ProtoFld.STRUCT_SIZE);
			p.AddText(sMsg);
			return p.ToBytes();
		}

		static byte[] Load(string sProgram, string sArgs, int nFlags)
		{
			string sFile = Path.Combine(s_sDir, Path.GetFileName(sProgram));
			if (!File.Exists(sFile))
			{
				Log("load " + sProgram + ": finns inte");
				return Error("Dialogen " + sProgram + " finns inte");
			}
			Dialog d = new Dialog(sFile, sArgs);
			int nId;
			lock (s_dialogs)
			{
				nId = ++s_nDlgId;
				s_dialogs[nId] = d;
			}
			Log(String.Format("load {0} dialog={1} flaggor={2} argument={3}", sProgram, nId, nFlags, sArgs));
			Packet p = new Packet(ProtoFld.CODE_LOADDLG);
			Packet.Put32(p.proto, 6, nId);
			Packet.Put32(p.proto, 44, ProtoFld.STRUCT_SIZE);
			Packet.Put32(p.proto, 48, d.fonts.Count);
			foreach (string[] f in d.fonts)
			{
				byte[] b = new byte[WtsFont.STRUCT_SIZE];
				Packet.Put16(b, 0, Int32.Parse(f[1]));
				Packet.Str(String.Join(" ", f, 4, f.Length - 4), WtsFont.LF_FACESIZE).CopyTo(b, 2);
				Packet.Put16(b, 34, Int32.Parse(f[2]));
				Packet.Put16(b, 36, Int32.Parse(f[3]));
				p.Add(b);
			}
			Packet.Put32(p.proto, 52, ProtoFld.STRUCT_SIZE + (int) p.data.Length);
			Packet.Put32(p.proto, 56, d.colors.Count);
			foreach (int[] c in d.colors)
			{
				byte[] b = new byte[WtsColor.STRUCT_SIZE];
				Packet.Put16(b, 0, c[0]);
				Packet.Put32(b, 2, c[1] | (c[2] << 8) | (c[3] << 16));
				p.Add(b);
			}
			Packet.Put32(p.proto, 36, ProtoFld.STRUCT_SIZE + (int) p.data.Length);
			Packet.Put32(p.proto, 40, d.ctrls.Count);
			foreach (Ctrl c in d.ctrls)
			{
				byte[] b = new byte[WtsControl.STRUCT_SIZE];
				Packet.Put16(b, 0, c.nType);
				Packet.Put32(b, 2, c.nParent);
				Packet.Put16(b, 6, c.nId);
				Packet.Put16(b, 12, c.nWidth);
				Packet.Put32(b, 16, c.nFlags);
				Packet.Put16(b, 20, c.nFont);
				Packet.Put16(b, 22, c.nBack);
				Packet.Put16(b, 24, c.nFore);
				Packet.Put32(b, 26, p.AddText(c.sText));
				p.Add(b);
			}
			Packet.Put32(p.proto, 76, ProtoFld.STRUCT_SIZE + (int) p.data.Length);
			return p.ToBytes();
		}

		/// <summary>ControlData för en kontroll; nText -1 betyder ingen text.</summary>
		static void AddControlData(Packet p, int nId, int nState, int nIntype, int nText)
		{
			byte[] b = new byte[ControlData.STRUCT_SIZE];
			Packet.Put16(b, 0, nId);
			Packet.Put32(b, 2, nState);
			Packet.Put16(b, 14, nIntype);
			Packet.Put32(b, 16, nText);
			p.Add(b);
		}

		/// <summary>Listrader: antal och nollavslutade texter; rullgardinslistor har 35 byte beskrivning före texterna.</summary>
		static int AddItems(Packet p, Ctrl c)
		{
			string[] items = c.keys["items"].Split(';');
			int nOffset = (int) p.texts.Length;
			p.texts.Write(BitConverter.GetBytes(items.Length), 0, 4);
			if (c.nType == Generic.FM_TYPE_COMBO)
				p.texts.Write(new byte[Generic.UNI_DESCRIPTION], 0, Generic.UNI_DESCRIPTION);
			foreach (string s in items)
				p.AddText(s.Replace('_', ' '));
			return nOffset;
		}

		static byte[] Event(byte[] req, Stream s)
		{
			int nBase = ProtoFld.STRUCT_SIZE;
			int nDlgId = I32(req, 6);
			int wp = I32(req, nBase), lp = I32(req, nBase + 4), uiMsg = I32(req, nBase + 8);
			int nOffsetControls = I32(req, 36), nControls = I32(req, 40), nOffsetTexts = I32(req, 76);
			StringBuilder sbData = new StringBuilder();
			for (int i = 0; i < nControls; i++)
			{
				int ix = nOffsetControls + i * ControlData.STRUCT_SIZE;
				int nText = I32(req, ix + 16);
				sbData.Append(" " + I16(req, ix) + "=");
				sbData.Append(nText >= 0 ? "'" + Text(req, nOffsetTexts + nText, req.Length) + "'" : ((uint) I32(req, ix + 2) >> 16).ToString());
			}
			Dialog d;
			lock (s_dialogs)
				s_dialogs.TryGetValue(nDlgId, out d);
			Log(String.Format("event dialog={0} msg=0x{1:x} wp={2} lp={3}{4}", nDlgId, uiMsg, wp, lp, sbData));
			if (d == null)
				return Error("Okänd dialog " + nDlgId);
			Packet p = new Packet(ProtoFld.CODE_EXECEVENT);
			if (uiMsg == WM_INITDIALOG)
			{
				foreach (Ctrl c in d.ctrls)
				{
					int nState = c.keys.ContainsKey("checked") ? 1 << 16 : 0;
					if (c.keys.ContainsKey("sel")) nState = Int32.Parse(c.keys["sel"]) << 16;
					int nIntype = (c.keys.ContainsKey("numeric") ? ControlData.CTRL_NUMERIC : 0)
						| (c.keys.ContainsKey("max") ? Int32.Parse(c.keys["max"]) << 4 : 0);
					int nText = -1;
					if (c.keys.ContainsKey("items"))
						nText = AddItems(p, c);
					else if (c.sText.Contains("$"))
						nText = p.AddText(c.sText.Replace("$ARGS", d.sArgs).Replace("$BACK", wp.ToString()));
					if (nState != 0 || nIntype != 0 || nText != -1)
						AddControlData(p, c.nId, nState, nIntype, nText);
				}
			}
			else if (uiMsg == WM_COMMAND)
			{
				Ctrl c = d.Find(wp & 0xFFFF);
				string[] a = (c == null ? "" : c.sAction).Split(new char[] { ':' }, 2);
				Log(String.Format("åtgärd {0}", c == null ? "ingen" : c.sAction));
				switch (a[0])
				{
					case "echo":
						AddControlData(p, Int32.Parse(a[1]), 0, 0, p.AddText(String.Format("Händelse {0}/{1}:{2}", wp & 0xFFFF, (uint) wp >> 16, sbData)));
						break;
					case "hide":
						AddControlData(p, Int32.Parse(a[1]), ControlData.CTRL_HIDDEN, 0, -1);
						break;
					case "error":
						return Error(a[1]);
					case "close":
						return new Packet(ProtoFld.CODE_QUIT).ToBytes();
					case "reset":
						return null;
					case "file":
						string[] f = a[1].Split(':');
						byte[] data = Packet.Ansi.GetBytes(String.Format("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"120\" height=\"20\"><text y=\"15\">Dialog {0}: {1}</text></svg>", nDlgId, d.sArgs));
						Packet bc = new Packet(ProtoFld.CODE_PUTFILE);
						Packet.Put32(bc.proto, 24, data.Length);
						bc.Add(new byte[8]);
						bc.Add(Packet.Str(f[0], 260));
						bc.Add(data);
						WriteFrame(s, bc.ToBytes(), FLAG_BLOCKCALL);
						byte[] ans = ReadFrame(s);
						int nResult = I16(ans, 10);		// nCtrlCurr: klientens resultatkod
						Log(String.Format("fil {0}: resultat {1} {2}", f[0], nResult, Text(ans, nBase, 260)));
						if (nResult == 0)
							AddControlData(p, Int32.Parse(f[1]), 0, 0, p.AddText(f[0] + ",Fil från servern"));
						AddControlData(p, Int32.Parse(f[2]), 0, 0, p.AddText(String.Format("Fil {0}: resultat {1}", f[0], nResult)));
						break;
					case "load":
						string[] l = a[1].Split(':');
						byte[] b = new byte[LoadDesc.STRUCT_SIZE];
						Packet.Put32(b, 0, Int32.Parse(l[1]));
						Packet.Str(l[0], LoadDesc.SHORT_PATH).CopyTo(b, 8);
						Packet.Str(d.sArgs, LoadDesc.MAX_ARGSTRING).CopyTo(b, 68);
						Packet.Put16(p.proto, 22, ProtoFld.STRUCT_SIZE);
						Packet.Put32(p.proto, 24, 1);
						p.Add(b);
						return p.ToBytes();
				}
			}
			Packet.Put32(p.proto, 36, ProtoFld.STRUCT_SIZE);
			Packet.Put32(p.proto, 40, (int) p.data.Length / ControlData.STRUCT_SIZE);
			return p.ToBytes();
		}
	}
}

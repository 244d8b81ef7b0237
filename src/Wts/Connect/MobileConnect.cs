/*
 * Talks to two servers over TCP. WTSSConnect sends ten zero bytes and reads back a decimal port.
 * Connect.Boot then points a WTSEConnect at that port and sends a boot packet. WTSEConnect frames
 * each request as an 8-byte header plus an encrypted body. While a reply's first byte has bit 0x20
 * set, it hands the decrypted body to a handler (for example, writing a file under the web folder)
 * and sends the handler's answer as the next request. Connect keeps the target between calls, so
 * Boot or Attach must run before Event, LoadForm or DisConnect.
 */
using System;
using System.Net.Sockets;

namespace Wts.Connect
{
	class WTSTime
	{
		private System.DateTime m_last;
		public WTSTime(int nValue)
		{
			SetTime();
		}

		public void SetTime()
		{
			m_last = System.DateTime.Now;
		}

		/// <summary>
		/// Gives whole minutes since the last SetTime, truncated: for example, 90 seconds gives 1.
		/// </summary>
		public int Diff()
		{
			System.TimeSpan diff = new System.TimeSpan(System.DateTime.Now.Ticks - m_last.Ticks);
			return (int) diff.TotalMinutes;
		}
	}
	/// <summary>
	/// Anslutningsklass mot WTSEServer
	/// </summary>
	class WTSEConnect
	{
		private const int HEADER_SIZE = 8;			// Längden på headern som förbereds med första packet.

		public string m_sError;				// Felmeddelande sparas i denna sträng.

		/// <summary>
		/// Static, so every WTSEConnect in the process shares one last-success time.
		/// </summary>
		static private WTSTime m_wtstime = new WTSTime(0);
		
		/// <summary>
		/// WTSEServerns port!
		/// Default är -1, ange rätt port med SetPort
		/// </summary>
		int m_nPort = -1;
		/// <summary>
		/// WTSEServerns namnRemote.
		/// Default är localhost, men sätt med SetINetAddr
		/// </summary>
		string m_sServer = "localhost";


		/// <summary>
		/// Sätt port för TCP
		/// </summary>
		public void SetPort(int nPort)
		{
			m_nPort = nPort;
		}

		/// <summary>
		/// Ange internetadress
		/// </summary>
		public void SetINetAddr(string sServer)
		{
			m_sServer = sServer;
		}
		/// <summary>
		/// Lägg till skyddsbyte och header
		/// </summary>
		/// <param name="btSend">Datat som ska krypteras, läggas till längd.</param>
		/// <returns>Send array</returns>
		private byte [] AddHeader(byte [] btSend)
		{
			// A new Crypt is made per message, so the key stream restarts each time. DoCrypt
			// overwrites btSend in place, so the caller's array holds cipher text afterwards.
			Wts.Crypt.Crypt cCrypt = new Wts.Crypt.Crypt("<crypt-key>".ToCharArray());
			cCrypt.DoCrypt(btSend, btSend.Length, 0);

			byte [] btNew = new byte [btSend.Length + HEADER_SIZE];
			byte [] bt;
			string sLen = btSend.Length.ToString();
			sLen = sLen.PadLeft(HEADER_SIZE, '0');
			bt = Wts.MemOp.CvtAnsiToString.ToBytes(sLen.ToCharArray());
			// Writing the marker over the first padded digit leaves seven length digits: a
			// 345-byte body gets 0x02 followed by "0000345".
			bt[0] = (byte)0x02;
			Wts.MemOp.PackStruct.MemCopy(bt, 0, btNew, 0, bt.Length);
			Wts.MemOp.PackStruct.MemCopy(btSend, 0, btNew, HEADER_SIZE, btSend.Length);
			return btNew;
		}

		private byte [] RemoveHeader(byte [] btRecv, int nRecv)
		{
			byte [] btNew = new byte [nRecv];
			// Bit 0x02 of the first byte marks an encrypted body. Only then is the copy decrypted.
			bool bCrypt = ((btRecv[0] & 0x02) == 0x02);

			// btNew is nRecv long but gets nRecv - HEADER_SIZE bytes, so its last HEADER_SIZE
			// bytes stay zero. DoCrypt leaves bytes outside 32–126 unchanged, so they stay zero.
			Wts.MemOp.PackStruct.MemCopy(btRecv, HEADER_SIZE, btNew, 0, nRecv - HEADER_SIZE);

			if (bCrypt)
			{
				Wts.Crypt.Crypt cCrypt = new Wts.Crypt.Crypt("<crypt-key>".ToCharArray());
				cCrypt.DoCrypt(btNew, btNew.Length, Wts.Crypt.Crypt.CR_DECRYPT);
			}

			return btNew;
		}

		/// <summary>
		/// Codes 1–3 match the stage counters used in Connect. Any other code, such as -1, leaves
		/// only sMess.
		/// </summary>
		private void MakeErr(int nErr, string sMess, string server, int nPort)
		{
			m_sError = "";
			if (nErr == 1) m_sError = string.Format("Kunde inte ansluta till '{0}:{1}'.", server, nPort);
			if (nErr == 2) m_sError = string.Format("Kunde skicka data till '{0}:{1}'.", server, nPort);
			if (nErr == 3) m_sError = string.Format("Kunde ej läsa data från '{0}:{1}'.", server, nPort);
			m_sError += sMess;
		}
		/// <summary>
		/// Läs data
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		private byte [] ReceiveBuffered(NetworkStream stream)
		{
			int nPacketSize = 5000;
			int nRead = 0;
			int nAll = 0;
			int nLen = 99999;
			bool bFirst = true;
			string sLen;
			byte [] btRes = new byte [nPacketSize];

			// Reads until the header's length plus the header has arrived, or until the peer
			// closes. nLen starts at 99999 so the loop runs before the header is known.
			while (nLen + HEADER_SIZE > nAll)
			{
				if (nPacketSize == 0) break;
				nRead = stream.Read(btRes, nAll, nPacketSize);
				if (nRead == 0) break;	// Anslutningen stängd.
				nAll += nRead;
				nPacketSize -= nRead;

				if (bFirst)		// Första läsningen, ta blocklängden!
				{
					byte [] btLen = new byte [25];
					// Takes bytes 1 to 7, after the marker byte, and zeroes any non-digit before
					// converting.
					Wts.MemOp.PackStruct.MemCopy(btRes, 1, btLen, 0, HEADER_SIZE - 1);
					for (int i=0; i<btLen.Length; i++) if (btLen[i] < '0' || btLen[i] > '9') btLen[i] = 0x00; // Ta bort dirt.
					sLen = Wts.MemOp.CvtAnsiToString.ToText(btLen);
					nLen = System.Convert.ToInt32(sLen);
					bFirst = false;
				}
				// When the buffer is full, it is copied into one 3000 bytes larger.
				if (nPacketSize == 0)
				{
					byte [] btNew = new byte [nAll+3000];
					Wts.MemOp.PackStruct.MemCopy(btRes, 0, btNew, 0, nAll);
					btRes = btNew;
					nPacketSize = 3000;
				}
			}
			// Returns the whole buffer, not just the bytes read, so trailing zeros can follow the
			// data. Callers use its Length.
			return btRes;
		}

		private string ExtractTargetName(Wts.Structs.ProtoFld pRes, byte [] btResult)
		{
			byte [] btFile = new byte [Wts.Structs.BootDesc.MAX_PATH];
			// The file name is a MAX_PATH field at byte 88 of the reply.
			Wts.MemOp.PackStruct.MemCopy(btResult, 88, btFile, 0, Wts.Structs.BootDesc.MAX_PATH);
			return Wts.MemOp.CvtAnsiToString.ToText(btFile);
		}

		private bool IsInsideDir(string sBase, string sComplete)
		{
			try
			{
				// Both paths are made absolute, and the base gets exactly one trailing separator.
				// Containment then needs a strictly longer path with that prefix, compared
				// case-insensitively. With base C:\app, C:\app\x\f.txt passes, while C:\app and
				// C:\appdata\f fail.
				string sFullBase = System.IO.Path.GetFullPath(sBase.Replace('\\', '/')).TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar;
				string sFull = System.IO.Path.GetFullPath(sComplete.Replace('\\', '/'));
				return sFull.Length > sFullBase.Length
					&& string.Compare(sFull, 0, sFullBase, 0, sFullBase.Length, true) == 0;
			}
			catch (System.Exception e)
			{
				// Any exception from path resolution counts as outside.
				Mobile.TerminalPage.LogString(e.Message);
				return false;
			}
		}

		private bool DirCreate(string sComplete)
		{
			int nPos;
			// Needs a backslash to find the parent folder. Only IOException is caught here, so
			// other exceptions reach the caller.
			nPos = sComplete.LastIndexOf("\\");
			if (nPos < 0) return false;
			string sDir = sComplete.Substring(0, nPos);

			System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(sDir);
			bool bRet = true;
			try
			{
				if (!dir.Exists) dir.Create();
			}
			catch (System.IO.IOException e)
			{
				Mobile.TerminalPage.LogString(e.Message);
				bRet = false;
			}
			return bRet;
		}
		private byte [] PutFile(Wts.Structs.ProtoFld pRes, byte [] btResult)
		{
			// The answer is a ProtoFld followed by a MAX_PATH area for the written path.
			byte [] btAns = new byte [Wts.Structs.ProtoFld.STRUCT_SIZE + Wts.Structs.BootDesc.MAX_PATH];
			string path = System.Web.HttpContext.Current.Server.MapPath(null);
			string target = "";

			Wts.Structs.ProtoFld pAns = new Wts.Structs.ProtoFld();

			string szTarget = ExtractTargetName(pRes, btResult);
			// Status codes: -3 for no name, -4 while folder creation has not succeeded, -6 for
			// outside the web folder or a bad argument, -5 for access denied, -7 for other IO
			// errors, and 0 for success.
			if (szTarget.Length <= 0)      pAns.nCtrlCurr = -3;   // FILL_FILE_NAME
			else
			{
				// nExecItems gives the number of file bytes to write.
				int nSize = pRes.nExecItems;
				target = path + "\\" + szTarget;

				pAns.nCtrlCurr = -4;   // FILL_CREATEDIR_FAIL

				if (!IsInsideDir(path, target))
				{
					pAns.nCtrlCurr = -6;    // FILL_CREATEFILE_ARGFAILURE
				}
				else if (DirCreate(target))
				{

					System.IO.FileStream fs = null;

					try
					{
						fs = System.IO.File.Create(target);
						// File data begins after the ProtoFld, two 4-byte fields and the MAX_PATH
						// name.
						fs.Write(btResult, Wts.Structs.ProtoFld.STRUCT_SIZE + 4 + 4 + Wts.Structs.BootDesc.MAX_PATH, nSize);
						fs.Close();
						pAns.nCtrlCurr = 0;         // Lyckat anrop !
					}
					catch(System.UnauthorizedAccessException e)
					{
						Mobile.TerminalPage.LogString(e.Message);
						pAns.nCtrlCurr = -5;    // FILL_CREATEFILE_ACCESSDENIED
					}
					catch(System.ArgumentException e)
					{
						Mobile.TerminalPage.LogString(e.Message);
						pAns.nCtrlCurr = -6;    // FILL_CREATEFILE_ARGFAILURE
					}
					catch (System.IO.IOException e)
					{
						Mobile.TerminalPage.LogString(e.Message);
						pAns.nCtrlCurr = -7;    // FILL_CREATEFILE_DUPLICATE
					}
				}
			}
			byte [] btProtoFld = pAns.ToByte();
			// On failure the path is blanked, so the answer carries an empty name.
			if (pAns.nCtrlCurr != 0) target = "";
			// The extra byte stays zero and ends the string.
			byte [] btTarget = new byte [target.Length + 1];

			Wts.MemOp.PackStruct.MemCopy(Wts.MemOp.CvtAnsiToString.ToBytes(target.ToCharArray()), 0, btTarget, 0, target.Length);

			Wts.MemOp.PackStruct.MemCopy(btProtoFld, 0, btAns, 0, Wts.Structs.ProtoFld.STRUCT_SIZE);
			Wts.MemOp.PackStruct.MemCopy(btTarget, 0, btAns, Wts.Structs.ProtoFld.STRUCT_SIZE, btTarget.Length);

			Mobile.TerminalPage.AddTempFile(target);

			return btAns;

		}

		private byte [] ParseBlockCall(byte [] btResult)
		{
			Wts.Structs.ProtoFld pRes = new Wts.Structs.ProtoFld();
			pRes.FromByte(btResult);
			// A system error becomes an exception built from the three control fields. Connect's
			// general catch turns it into m_sError, and Connect then returns null.
			if (pRes.nOpCode == Wts.Structs.Generic.WTSE_SYSTEM_ERROR)
			{
				m_sError = string.Format("{0}/{1}/{2}", pRes.nCtrlCurr, pRes.nCtrlNext, pRes.nCtrlPrev);
				throw new Exception(m_sError);
			}
			else if (pRes.nOpCode == Wts.Structs.ProtoFld.CODE_PUTFILE) return PutFile(pRes, btResult);

			// Opcodes other than put-file produce no answer.
			return null;
		}
		// Ska anropas för varje paket i returnen.
		private byte [] HandleBlockCall(byte [] btRecv)
		{
			return ParseBlockCall(btRecv);
		}

		public byte [] Connect(byte [] btSend)
		{
			// The stage counter for MakeErr is 1 while connecting and 2 after connecting, and it
			// rises once per exchange. After the first block it exceeds 3, so MakeErr gives only
			// the message. It is 0 on success.
			int nStatus = 1;
			byte [] btResult = null;
			byte [] btReTrans;
			int nRecv = 0;
			TcpClient client = null;

			try
			{
				client = new TcpClient(m_sServer, m_nPort);
				nStatus++;
				Boolean bMoreBlocks = true;
				do
				{
					// Each round re-frames and re-encrypts the current request on the same client.
					btReTrans = AddHeader(btSend);
					// Write request to stream.
					NetworkStream stream = client.GetStream();
					stream.Write(btReTrans, 0, btReTrans.Length);

					nStatus++;
					// Read response, the header holds the length of the rest of the packet.
					btResult = ReceiveBuffered(stream);

					nRecv = btResult.Length; // Räkna allt.
					if (nRecv > HEADER_SIZE) 
					{
						// Bit 0x20 of the first byte signals another block. The handler's result
						// becomes the next request.
						if ((btResult[0] & 32) == 32)
						{
							Mobile.TerminalPage.LogString("********* handleblockcall *********");
							btSend = this.HandleBlockCall(RemoveHeader(btResult, nRecv));
						} else
							bMoreBlocks = false;
					} else
						bMoreBlocks = false;

				} while (bMoreBlocks);

				nStatus = 0;
				// The time is stamped only after a full successful exchange.
				m_wtstime.SetTime();
				client.Close();
			}
			catch (System.Net.Sockets.SocketException e)
			{
				// A socket failure at least WTS_CONNECTION_TIMEOUT minutes after the last success
				// is reported as an automatic logout.
				if (m_wtstime.Diff() >= Wts.Structs.Generic.WTS_CONNECTION_TIMEOUT)
						MakeErr(nStatus, "Du är automatiskt utloggad.", m_sServer, m_nPort);
				else
						MakeErr(nStatus, string.Format("{0} (Socketfel:{1})", e.Message, e.ErrorCode), m_sServer, m_nPort);

			}
			catch (System.Exception e)
			{
				MakeErr(-1, e.Message, m_sServer, m_nPort);
			}
			finally
			{
				if (client != null) client.Close();
			}

			// Returns the body without its header, decrypted when flagged.
			if (nStatus == 0 && btResult != null)
				return RemoveHeader(btResult, nRecv);	// Vi ska inte ha med headern!
			else
				return null;
		}
	}

	/// <summary>
	/// Anslutningsklass mot WTSSServern.
	/// </summary>
	class WTSSConnect
	{
		public string m_sError;							// Felmeddelande sparas i denna sträng.

		private void MakeErr(int nErr, string sMess, string server, int nPort)
		{
			m_sError = "";
			if (nErr == 1) m_sError = string.Format("Kunde inte ansluta till '{0}:{1}'.", server, nPort);
			if (nErr == 2) m_sError = string.Format("Kunde skicka data till '{0}:{1}'.", server, nPort);
			if (nErr == 3) m_sError = string.Format("Kunde läsas data från '{0}:{1}'.", server, nPort);
			m_sError += sMess;
		}


		/// <summary>
		/// Anslut.
		/// </summary>
		/// <param name="nPort">UDP port</param>
		/// <returns>TCP port</returns>
		public int Connect(string server, int nPort)
		{
			// Stays -1 on any failure, and that is what Boot checks.
			int nRetPort = -1;
			int nStatus=1;
			TcpClient client = null;
			try
			{
				client = new TcpClient(server, nPort);

				// Always send and recv as 10 bytes.
				Int32 nSend = 10;
				// The ten request bytes are all zero.
				Byte[] data = new Byte [nSend];

				// Write request to stream.
				NetworkStream stream = client.GetStream();
				nStatus++;
				stream.Write(data, 0, data.Length);

				// Read response.
				data = new Byte[256];
				nStatus++;
				// One Read of up to 256 bytes. A reply split over several packets is cut short.
				Int32 bytes = stream.Read(data, 0, data.Length);

				client.Close();

				string responseData = Wts.MemOp.CvtAnsiToString.ToText(data);

				// The reply text must convert to an integer. Otherwise the general catch records
				// the message.
				nRetPort = System.Convert.ToInt32(responseData);
			}
			catch (ArgumentNullException e)
			{
				// We end up here if server is null.
				MakeErr(nStatus, e.Message, server, nPort);
			}
			catch (SocketException e)
			{
				// We end up here if some crash or whatever happends.
				MakeErr(nStatus, string.Format("{0} (Socketfel:{1})", e.Message, e.ErrorCode), server, nPort);
			}
			catch (System.Exception e)
			{
				// Ett svar som inte är ett portnummer, eller ett läsfel.
				MakeErr(nStatus, e.Message, server, nPort);
			}
			finally
			{
				if (client != null) client.Close();
			}
			return nRetPort;
		}
	}

	/// <summary>
	/// Anslutning mot WTSS- och WTSEServern.
	/// </summary>
	class Connect
	{
		/// <summary>Anslutningen till WTSEServern.</summary>
		WTSEConnect	m_cWTSE;
		/// <summary>Meddelandet som returnas från WTSEServern.</summary>
		public byte [] m_btResult;
		/// <summary>Alla kontroller(text, bild, knapp osv)</summary>
		public Wts.Structs.WtsControl []	m_controls;
		/// <summary>Alla typsnitt</summary>
		public Wts.Structs.WtsFont [] m_fonts;
		/// <summary>Alla färger</summary>
		public Wts.Structs.WtsColor []	m_colors;
		/// <summary>Felmeddelande</summary>
		public string m_sErrMsg;
		/// <summary>
		/// Boota
		/// </summary>
		/// <param name="sServer"></param>
		/// <param name="nPort"></param>
		/// <returns></returns>
		public int Boot(string sServer, int nPort, bool bLargeDevice, string sParams)
		{

			WTSSConnect cWTSS = new WTSSConnect();
			// Step one gets the port; step two boots on that port.
			int nWTSEPort = cWTSS.Connect(sServer, nPort);
			if (nWTSEPort == -1)
			{
				m_sErrMsg = cWTSS.m_sError;
				return -1;
			}
			++m_nStatus;
			m_cWTSE = new WTSEConnect();
			m_cWTSE.SetINetAddr(sServer);
			m_cWTSE.SetPort(nWTSEPort);

			Wts.Structs.BootDesc bd = new Wts.Structs.BootDesc();
			Wts.Structs.ProtoFld pf = new Wts.Structs.ProtoFld();

			bd.dwFlags = 74;
			if (bLargeDevice) bd.dwFlags |= 16;

			bd.szUserName = "?".ToCharArray();
			bd.szPasswd = "*wap*".ToCharArray();
			bd.szParams = sParams.ToCharArray();

			// sParams has already been copied into szParams and is now reused for the user agent
			// plus screen size, for example "agent; 20x8".
			sParams = System.Web.HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"];
			string sRemoteAdr = System.Web.HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];

			System.Web.Mobile.MobileCapabilities pCParams = (System.Web.Mobile.MobileCapabilities)System.Web.HttpContext.Current.Request.Browser;

			sParams = string.Format("{0}; {1}x{2}", sParams, pCParams.ScreenCharactersWidth, pCParams.ScreenCharactersHeight);

			// The agent-and-size text fills both szWorkDir and szRemoteInf1.
			bd.szWorkDir = sParams.ToCharArray();
			bd.szRemoteInf1 = sParams.ToCharArray();
			bd.szRemoteInf2 = sRemoteAdr.ToCharArray();

			pf.nOpCode = Wts.Structs.ProtoFld.CODE_BOOT;
			pf.nUnionVar = Wts.Structs.ProtoFld.STRUCT_SIZE; // Skall alltid vara 80.

			// Initiera converter
			Wts.MemOp.PackStruct pconv = new Wts.MemOp.PackStruct();

			// Hämta prog till anrop via web
			m_btResult = m_cWTSE.Connect(pconv.MakeBootPacket(pf, bd));
			// A null reply means WTSEConnect failed, and its message is copied.
			if (m_btResult == null)
			{
				m_sErrMsg = m_cWTSE.m_sError;
				return -1;
			}
			m_nStatus = 0;

			// Returns the WTSE port, which Attach can use later to reach the same server.
			return nWTSEPort;
		}

		public void Attach(string sServer, int nPort)
		{
			// No network traffic happens until the next request.
			m_cWTSE = new WTSEConnect();
			m_cWTSE.SetINetAddr(sServer);
			m_cWTSE.SetPort(nPort);
		}
		/// <summary>
		/// Koppla ned anslutningen mellan web och WTSE.
		/// </summary>
		/// <returns>True om det gick bra.</returns>
		public bool DisConnect()
		{
			Wts.Structs.ProtoFld pf = new Wts.Structs.ProtoFld();
			pf.nOpCode = Wts.Structs.ProtoFld.CODE_QUIT;

			// Initiera converter
			Wts.MemOp.PackStruct pconv = new Wts.MemOp.PackStruct();

			// Ta emot från WTSEMain
			m_btResult = m_cWTSE.Connect(pconv.MakeDisconnectPacket(pf));

			// Returns true whatever the reply was.
			return true;
		}

		/// <summary>
		/// Skicka event till WTSE.
		/// </summary>
		/// <param name="btEvent">Eventets form</param>
		/// <returns>True om det gick bra.</returns>
		public bool Event(byte [] btEvent)
		{
			// Ta emot från WTSEMain
			m_btResult = m_cWTSE.Connect(btEvent);
			if (m_btResult == null) m_sErrMsg = m_cWTSE.m_sError;
			// True only when a reply body arrived.
			return !(m_btResult == null);
		}

		/// <summary>Ladda program för bräddningens alla bitar ska sättas rätt.</summary>
		public bool LoadForm(string sForm, string sArgs, int dwFlags)
		{
			Wts.Structs.ProtoFld pf = new Wts.Structs.ProtoFld();
			Wts.Structs.LoadDesc ld = new Wts.Structs.LoadDesc();

			pf.nOpCode = Wts.Structs.ProtoFld.CODE_LOADDLG;
			pf.nUnionVar = Wts.Structs.ProtoFld.STRUCT_SIZE; // Skall alltid vara 80.
			ld.szProgram = sForm.ToCharArray();
			ld.szArg = sArgs.ToCharArray();
			ld.dwFlags = dwFlags;

			// Initiera converter
			Wts.MemOp.PackStruct pconv = new Wts.MemOp.PackStruct();

			// Ta emot från WTSEMain
			m_btResult = m_cWTSE.Connect(pconv.MakeLoadPacket(pf, ld));

			if (m_btResult == null) 
			{
				m_sErrMsg = m_cWTSE.m_sError;
				return false;
			}

			// Each array is replaced only when its count is positive, so a count of zero keeps
			// what an earlier call loaded.
			pf = pconv.ParseResult(m_btResult);

			if (pf.nFonts > 0) m_fonts = pconv.GetFonts(pf, m_btResult);
			if (pf.nColors > 0) m_colors = pconv.GetColors(pf, m_btResult);
			if (pf.nControls > 0) 
			{
				m_controls = pconv.GetControls(pf, m_btResult);
				// The dialog id changes only when controls arrive.
				m_dwDlgID = pf.DialogId;
			}
			return true;
		}

		private int m_nStatus = 1;
		public uint m_dwDlgID = 0;
	}
}

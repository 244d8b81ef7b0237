/*
 * Serialises the boot descriptor carried in the boot packet: a 4-byte flag word followed by ten
 * fixed-width character fields, each written one byte per char. Only the ToByte direction exists
 * for this record.
 */
using System;
using Wts.MemOp;

namespace Wts.Structs
{
	internal class BootDesc
	{
		public const int MAX_LOGIN_USER	= 25;
		/// <summary>
		/// 4 bytes of flags plus 60 + 60 + 25 + 25 + 128 + 260 + 260 + 40 + 128 + 128 = 1114 bytes
		/// of text fields makes 1118.
		/// </summary>
		public const int STRUCT_SIZE =	1118;
		public const int SHORT_PATH = 60;
		public const int MEDIUM_PATH = 128;
		public const int MAX_LOGIN_PASSWD = 25;
		public const int MAX_PATH = 260;
		public const int MAX_LANG = 40;
		public const int REMOTEINFO = 128;

		public Int32 dwFlags = 0;
		/// <summary>
		/// Each array starts as all '\0'. A shorter array may be assigned because ToByte pads it
		/// with zeros to the field width; a longer one is cut to the width, leaving no terminating
		/// zero.
		/// </summary>
		public Char[] szDataPath = new Char[SHORT_PATH];
		public Char[] szReportPath = new Char[SHORT_PATH];
		public Char[] szUserName = new Char[MAX_LOGIN_USER];
		public Char[] szPasswd = new Char[MAX_LOGIN_PASSWD];
		public Char[] szWorkDir = new Char[MEDIUM_PATH];
		public Char[] szWinDir = new Char[MAX_PATH];
		public Char[] szParams = new Char[MAX_PATH];
		public Char[] szLang = new Char[MAX_LANG];
		public Char[] szRemoteInf1 = new Char[REMOTEINFO];
		public Char[] szRemoteInf2 = new Char[REMOTEINFO];

		public unsafe Byte[] ToByte()
		{			
			Byte[] r = new Byte[STRUCT_SIZE];

			fixed(Byte* pb = &r[0])
			{
				int ix = 0;
				*(Int32*)(pb+ix) = dwFlags;
				ix += 4;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szDataPath), 0, r, ix, SHORT_PATH);
				ix += SHORT_PATH;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szReportPath), 0, r, ix, SHORT_PATH);
				ix += SHORT_PATH;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szUserName), 0, r, ix, MAX_LOGIN_USER);
				ix += MAX_LOGIN_USER;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szPasswd), 0, r, ix, MAX_LOGIN_PASSWD);
				ix += MAX_LOGIN_PASSWD;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szWorkDir), 0, r, ix, MEDIUM_PATH);
				ix += MEDIUM_PATH;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szWinDir), 0, r, ix, MAX_PATH);
				ix += MAX_PATH;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szParams), 0, r, ix, MAX_PATH);
				ix += MAX_PATH;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szLang), 0, r, ix, MAX_LANG);
				ix += MAX_LANG;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szRemoteInf1), 0, r, ix, REMOTEINFO);
				ix += REMOTEINFO;

				PackStruct.MemCopy(CvtAnsiToString.ToBytes(szRemoteInf2), 0, r, ix, REMOTEINFO);
				ix += REMOTEINFO;
			}
			return r;
		}

	}

}

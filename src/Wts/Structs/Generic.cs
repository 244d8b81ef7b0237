/*
 * Constants shared by the protocol code: control type codes, window message ids, control and font
 * flag bits, a skip length for combo text blocks and default settings.
 */
namespace Wts.Structs
{
	/// <summary>
	/// Summary description for Generic.
	/// </summary>
	internal class Generic
	{
		public const int FM_TYPE_TEXT = 84;
		public const int FM_TYPE_DATA = 68;
		public const int FM_TYPE_EDITM = 17741;
		public const int FM_TYPE_BITM3D = 16947;
		public const int FM_TYPE_PUSH = 20546;
		public const int FM_TYPE_CHECK = 22594;
		public const int FM_TYPE_RADIO = 21058;
		public const int FM_TYPE_COMBO = 17218;
		public const int FM_TYPE_LISTBOX = 19522;
		public const int FM_TYPE_BITMAP = 16973;
		public const int WTSE_SYSTEM_ERROR      = 29;
		// ==== Fönstermeddelanden
		public const int WM_INITDIALOG = 	0x0110;
		public const int WM_COMMAND    =    0x0111;
		public const int LBN_DBLCLK    =    2;

		public const int FLAGS_HYPERLINK    =   2048;
		public const int FLAGS_PHONE        =   4096;
		public const int FLAGS_NOBREAK        =   0x400000;
		/// <summary>
		/// FLAGS_PASSWD uses the same bit as FLAGS_HYPERLINK, so a flag word alone does not tell
		/// them apart.
		/// </summary>
		public const int FLAGS_PASSWD       =   2048;
		public const int FLAGS_WANT_CLICK   =   8192;
		public const int FLAGS_RIGHT  =		   0x0040;
		public const int FLAGS_CENTER	=	   0x0020;
		public const int FLAGS_TEXTVIEW	=	   0x0080;
		public const int FLAGS_LINK	=		   0x0100;


		public const int FONT_FLAGS_ULINE	=  	1;
		public const int FONT_FLAGS_BOLD =		2;
		public const int FONT_FLAGS_ITALIC =	4;
		
		/// <summary>
		/// Number of bytes ExtractComboItems skips between the item count and the first item.
		/// </summary>
		public const int UNI_DESCRIPTION=   	35;

		public const int WTS_CONNECTION_TIMEOUT = 20;


        // Code for encryption and decryption
        public const int DATA_CRYPT = 2;
		public const string CRYPT_KEY= "<CRYPT_KEY>";
		
        public const string DEFAULT_FONT="Verdana";
	}
}

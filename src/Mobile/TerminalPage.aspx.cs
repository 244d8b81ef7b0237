/*
 * Renders a dialog that a remote session describes as ASP.NET mobile controls, and sends user
 * actions on that dialog back to the session through a Connect instance. On a request with no
 * Session["TCP"], Page_Load reads connection settings from settings.ini or the registry, boots a
 * session, loads the start form and records address, port, form, arguments and flags in Session.
 * Later requests attach to the stored port and reload the form named in ViewState or Session.
 * After each load, MakeControls builds one mobile control per WtsControl, and ExecuteEvent sends a
 * WM_INITDIALOG or WM_COMMAND packet carrying changed edit texts, packed in a byte block, and
 * selection states. ParseEventResults applies the reply as new texts, states and visibility, a
 * transfer to go.aspx for another form, or a transfer to SysErr.aspx on error. Static helpers
 * append timestamped lines to two log files and delete registered temporary files.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.UI.MobileControls;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using Wts.Connect;
using Wts.ScrMaster;
using Wts.Structs;
using Wts.MemOp;


namespace Mobile {
	public class TerminalPage : System.Web.UI.MobileControls.MobilePage {
		/// <summary>
		/// Directory used for both log files whenever m_sLogDir is empty.
		/// </summary>
		const string LOG_DIR = @"c:\tmp";
		const string FILE_NAME = @"mobile.txt";
		const string FILE_NAME_ERR = @"mobileerr.txt";

		const int WM_INITDIALOG = Generic.WM_INITDIALOG;
		const int WM_COMMAND = Generic.WM_COMMAND;
		const int ONLINE_ERR = Generic.WTSE_SYSTEM_ERROR;
		/// <summary>
		/// Opcode value that makes ParseEventResults return 1 once any control updates in the same
		/// reply have been applied.
		/// </summary>
		const int OP_CLOSEFORM = 2;
		/// <summary>
		/// Form flag bit. When a form is loaded from Session without this bit, Page_Load sends
		/// WM_INITDIALOG with wParam 0 instead of 1.
		/// </summary>
		const int FF_STANDALONE = 0x1000;
		/// <summary>
		/// Images whose dwFlags1 has this bit get a NavigateUrl back to this page with
		/// "?bm=&lt;control id&gt;", which CheckImageClick turns into a WM_COMMAND.
		/// </summary>
		const int CF1_IMAGE_LINK = Generic.FLAGS_WANT_CLICK;

		/// <summary>
		/// Created anew in every Page_Load. After LoadForm succeeds, the form's dialog id,
		/// controls, fonts and colors are copied from it into the fields below.
		/// </summary>
		Connect	m_c;
		protected System.Web.UI.MobileControls.Form Form1;
		
		/// <summary>
		/// Descriptors of the loaded form. MakeControls stores the mobile control it creates back
		/// into each entry, and every later text, state and visibility update goes through those
		/// stored references.
		/// </summary>
		WtsControl[]	m_controls;
		WtsFont[]		m_fonts;
		WtsColor[]		m_colors;

		/// <summary>
		/// m_nOffset is where the next string goes in m_btTextBlock, and m_nTextLen is the block's
		/// length. Each AddControlData call sets both to the new end.
		/// </summary>
		private int m_nOffset = 0;
		private int m_nTextLen = 0;
		/// <summary>
		/// Zero-terminated texts of edits whose value changed during this event. The block is sent
		/// with the event packet, and each changed descriptor's nTextOffset points into it.
		/// </summary>
		private byte[]	m_btTextBlock;
		/// <summary>
		/// Dialog id returned by LoadForm; written into every event packet.
		/// </summary>
		private uint	m_dwDlgID;
		/// <summary>
		/// Filled from an error reply or from a failed Connect.Event call, then copied to
		/// Session["ERRORMSG"] before the transfer to SysErr.aspx.
		/// </summary>
		private String  m_sErrMsg;
        /// <summary>
        /// Static, so one value is shared by every request in the process. GetStartParams resets
        /// it, and settings.ini or the registry may set it, only when a new session starts.
        /// </summary>
        private static String  m_sLogDir = "";
        /// <summary>
        /// Static list of paths for EraseTempFiles. It grows by copying into a new array one
        /// element longer.
        /// </summary>
        private static string[] m_sTempFiles;

		/// <summary>
		/// Synchronized on a static method locks the type, so LogString and ErrorString share one
		/// lock and their writes never interleave. The method appends to mobile.txt if the file
		/// exists. Otherwise it creates the directory when missing and then the file; if the
		/// directory still does not exist, nothing is written.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void LogString(String str){
			StreamWriter sw = null;
			String sFile;
			String sDir;

			if ( m_sLogDir.Length > 0)
				sDir = m_sLogDir;
			else
				sDir = LOG_DIR;
			// For example, a log directory "d:\logs" gives "d:\logs\mobile.txt". A log directory
			// ending in a backslash produces a doubled separator.
			sFile = sDir + "\\" + FILE_NAME;
			
			bool isError = false;

			if (File.Exists(sFile))
				sw = File.AppendText(sFile);
			else{
				DirectoryInfo di = new DirectoryInfo(sDir);
				if (!di.Exists)
					{ di.Create(); di.Refresh(); }
				if (di.Exists)
					sw = File.CreateText(sFile);           
				else
					isError = true;
			}
			if (!isError){
				// Each line is DateTime.Now in the current culture's format, a space, then the
				// message.
				sw.Write(DateTime.Now);
				sw.Write(" ");
				sw.WriteLine(str);
				sw.Close();
			}
		}

        /// <summary>
        /// Registers a path once, comparing names case-insensitively through ToUpper. With
        /// {"a.tmp"} registered, adding "A.TMP" changes nothing, while adding "b.tmp" replaces the
        /// array with a two-element copy.
        /// </summary>
        public static void AddTempFile(String sFileName) { 
            int n;
            if ( m_sTempFiles == null ){
                n = 1;
                m_sTempFiles = new String[1];
                m_sTempFiles[n-1] = sFileName;
            }
            else {
                bool found = false;
                for ( int i=0; i<m_sTempFiles.Length; i++ )
                    found = found || m_sTempFiles[i].ToUpper() == sFileName.ToUpper();
                if ( !found ) {
                    n = m_sTempFiles.Length + 1;
                    String[] s = new String[n];
                    for ( int i=0; i<n-1; i++ )
                        s[i] = m_sTempFiles[i];
                    s[n-1] = sFileName;
                    m_sTempFiles = s;
                }
            }
        }

        /// <summary>
        /// Deletes every registered path. A failure is written to the error log and the loop moves
        /// on to the next path. The list is not cleared afterwards, so the names stay registered.
        /// </summary>
        public static void EraseTempFiles() { 
            if ( m_sTempFiles != null ){
                for ( int i=0; i<m_sTempFiles.Length; i++ ){
                    try {
                        System.IO.File.Delete(m_sTempFiles[i]);
                    }
                    catch (System.Exception e) {
                        ErrorString(String.Format("Erase failed: {0}", e.ToString()));

                    }
                }
            }
        }

		/// <summary>
		/// Same steps as LogString, but the target is mobileerr.txt. EraseTempFiles uses it to
		/// report failed deletions.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void ErrorString(String str){
			StreamWriter sw = null;
			bool isError = false;
			String sFile;
			String sDir;

			if ( m_sLogDir.Length > 0)
				sDir = m_sLogDir;
			else
				sDir = LOG_DIR;
			sFile = sDir + "\\" + FILE_NAME_ERR;
			
			if (File.Exists(sFile))
				sw = File.AppendText(sFile);
			else{
				DirectoryInfo di = new DirectoryInfo(sDir);
				if (!di.Exists)
					{ di.Create(); di.Refresh(); }
				if (di.Exists)
					sw = File.CreateText(sFile);		
				else 
					isError = true;
			}
			if (!isError){
				sw.Write(DateTime.Now);
				sw.Write(" ");
				sw.WriteLine(str);
				sw.Close();
			}
		}

		#region Web Form Designer generated code
		/// <summary>
		/// The Load handler has to be attached here, before the page reaches its load phase, or
		/// Page_Load would never run.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		/// <summary>
		/// Clears Form1 and creates one mobile control per descriptor, chosen by nType. Types not
		/// listed in the switch get no control, and their reference fields stay unset. The created
		/// control is stored back in the descriptor for later updates. The method always returns
		/// true.
		/// </summary>
		private bool MakeControls(WtsControl[] controls) {
			Form1.Controls.Clear();
			for ( int i=0; i<controls.Length; i++ ) {
				switch ( controls[i].nType ) {
					case (int) CtrlType.CT_LABEL:
						// A label with CF1_EVENTFLAG is clickable. If its text starts with '@',
						// the rest is "caption,url" and becomes a Link; for example
						// "@Home,start.aspx" gives text "Home" and an HTML-encoded NavigateUrl
						// "start.aspx". Any other text becomes a link-formatted Command that posts
						// back to ButtonX_Click.
						if (( controls[i].dwFlags1 & (int) ControlFlag.CF1_EVENTFLAG) == (int) ControlFlag.CF1_EVENTFLAG) {
							if ( controls[i].sText.Length > 0 && controls[i].sText[0] == '@' ) {
								System.Web.UI.MobileControls.Link linkX = new System.Web.UI.MobileControls.Link();
								String s = controls[i].sText;
								s = s.Substring(1);// Skip start-char
								linkX.EnableViewState = false;
								linkX.Text = SplitText(s, 1);
								linkX.NavigateUrl = Server.HtmlEncode(SplitText(s, 2));
								linkX.BreakAfter = ((controls[i].dwFlags1 & (int) ControlFlag.CF1_NO_BREAK) != (int) ControlFlag.CF1_NO_BREAK);
								// Marks the descriptor so that SetItemText and SetVisibleState
								// update the Link rather than CommandButton, which stays unset for
								// this entry.
								controls[i].dwFlags1 |= (int) ControlFlag.CF1_LINK_BUTTON;
								controls[i].link = linkX;
								if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_RIGHT) == (int) ControlFlag.CF1_ATTRIB_RIGHT )
									 linkX.Alignment = Alignment.Right;
								if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_CENTER ) == (int) ControlFlag.CF1_ATTRIB_CENTER)
									 linkX.Alignment = Alignment.Center;
								HandleFont(controls[i], linkX.Font);
								Form1.Controls.Add(linkX);
							} else  {	
								Command pbX = new Command();
								pbX.EnableViewState = false;
								pbX.Text = CvtAnsiToString.StripCRLF(controls[i].sText);
								pbX.Format = CommandFormat.Link;
								pbX.BreakAfter = ((controls[i].dwFlags1 & (int) ControlFlag.CF1_NO_BREAK) != (int) ControlFlag.CF1_NO_BREAK);
								pbX.Click += new EventHandler(ButtonX_Click);
								controls[i].CommandButton = pbX;
								if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_RIGHT) == (int) ControlFlag.CF1_ATTRIB_RIGHT )
									 pbX.Alignment = Alignment.Right;
								if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_CENTER ) == (int) ControlFlag.CF1_ATTRIB_CENTER)
									 pbX.Alignment = Alignment.Center;
								HandleFont(controls[i], pbX.Font);
								Form1.Controls.Add(pbX);
								continue;
							}
						} else if (( controls[i].dwFlags1 & (int) ControlFlag.CF1_PHONE_CALL) == (int) ControlFlag.CF1_PHONE_CALL) {
							PhoneCall phone = new PhoneCall();
							if ( ValidatePhone(controls[i].sText).Length > 0 )
								phone.PhoneNumber = ValidatePhone(controls[i].sText);
							else 
								phone.Visible = false;
							phone.EnableViewState = false;
							phone.BreakAfter = ((controls[i].dwFlags1 & (int) ControlFlag.CF1_NO_BREAK) != (int) ControlFlag.CF1_NO_BREAK);
							HandleFont(controls[i], phone.Font);
							Form1.Controls.Add(phone);
							controls[i].phone = phone;
							if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_RIGHT) == (int) ControlFlag.CF1_ATTRIB_RIGHT )
									phone.Alignment = Alignment.Right;
							if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_CENTER ) == (int) ControlFlag.CF1_ATTRIB_CENTER)
									phone.Alignment = Alignment.Center;
						} else if ( ContainFormat(controls[i].sText) ) {
							TextView textv = new TextView();
							textv.EnableViewState = false;
							textv.BreakAfter = ((controls[i].dwFlags1 & (int) ControlFlag.CF1_NO_BREAK) != (int) ControlFlag.CF1_NO_BREAK);
							controls[i].dwFlags1 |= (int) ControlFlag.CF1_IS_TEXTVIEW;
							textv.Text = controls[i].sText;
							textv.ForeColor = GetColor(controls[i], true, textv.ForeColor);
							textv.BackColor = GetColor(controls[i], false, textv.BackColor);
							HandleFont(controls[i], textv.Font);
							Form1.Controls.Add(textv);
							controls[i].TextViewControl = textv;
							if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_RIGHT) == (int) ControlFlag.CF1_ATTRIB_RIGHT )
									 textv.Alignment = Alignment.Right;
							if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_CENTER ) == (int) ControlFlag.CF1_ATTRIB_CENTER)
									 textv.Alignment = Alignment.Center;
						} else {
							Label labelX = new Label();
							labelX.EnableViewState = false;
							labelX.BreakAfter = ((controls[i].dwFlags1 & (int) ControlFlag.CF1_NO_BREAK) != (int) ControlFlag.CF1_NO_BREAK);
							labelX.Text = CvtAnsiToString.StripCRLF(controls[i].sText);
							labelX.ForeColor = GetColor(controls[i], true, labelX.ForeColor);
							labelX.BackColor = GetColor(controls[i], false, labelX.BackColor);
							HandleFont(controls[i], labelX.Font);
							Form1.Controls.Add(labelX);
							controls[i].LabelControl = labelX;
							if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_RIGHT) == (int) ControlFlag.CF1_ATTRIB_RIGHT )
									 labelX.Alignment = Alignment.Right;
							if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_CENTER ) == (int) ControlFlag.CF1_ATTRIB_CENTER)
									 labelX.Alignment = Alignment.Center;
						}
						break;
					// sText is either a bare relative path or "path,alt text". For example,
					// "pic\logo.gif,Logo" gets an absolute ImageUrl from MakeCompleteImagePath and
					// AlternateText "Logo".
					case (int) CtrlType.CT_IMAGE:
						System.Web.UI.MobileControls.Image imageX = new System.Web.UI.MobileControls.Image();
						imageX.EnableViewState = false;
						imageX.BreakAfter = ((controls[i].dwFlags1 & (int) ControlFlag.CF1_NO_BREAK) != (int) ControlFlag.CF1_NO_BREAK);
						String url = SplitText(controls[i].sText, 1);
						if (url.Length <= 0) {
							imageX.ImageUrl = MakeCompleteImagePath(controls[i].sText);
						}
						else {
							imageX.ImageUrl = MakeCompleteImagePath(url);
							imageX.AlternateText = SplitText(controls[i].sText, 2);
						}
						if ((controls[i].dwFlags1 & CF1_IMAGE_LINK) == CF1_IMAGE_LINK) {
							// The bm value is the control id, read back by CheckImageClick on the
							// next request to this page.
							imageX.NavigateUrl = AbsoluteFilePath + "?bm=" + Server.UrlEncode(controls[i].nCtrlID.ToString());
						}
						Form1.Controls.Add(imageX);
						controls[i].image = imageX;
						break;
					case (int) CtrlType.CT_EDIT:
					case (int) CtrlType.CT_MULTILINE_EDIT:
						TextBox textX = new TextBox();
						textX.EnableViewState = false;
						textX.Text = CvtAnsiToString.StripCRLF(controls[i].sText);
						textX.BreakAfter = ((controls[i].dwFlags1 & (int) ControlFlag.CF1_NO_BREAK) != (int) ControlFlag.CF1_NO_BREAK);
						// Single-line edits get Width/8 characters. For example, Width 160 gives
						// Size 20, and a multiline edit of that width on a device that qualifies
						// for the HTML adapter gets 10000 + 40 = 10040.
						if ( controls[i].nType != (int) CtrlType.CT_MULTILINE_EDIT )
							textX.Size = controls[i].Width / 8;
						else 
						if ( System.Web.UI.MobileControls.Adapters.HtmlPageAdapter.DeviceQualifies(System.Web.HttpContext.Current ))
							textX.Size = 10000 +  controls[i].Width / 4;
						else
							textX.Size = controls[i].Width / 8;
						HandleFont(controls[i], textX.Font);
						// On edit controls, CF1_EVENTFLAG turns on password entry.
						if ( ( controls[i].dwFlags1 & (int) ControlFlag.CF1_EVENTFLAG) == (int) ControlFlag.CF1_EVENTFLAG)
							textX.Password = true;
						if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_RIGHT) == (int) ControlFlag.CF1_ATTRIB_RIGHT )
								 textX.Alignment = Alignment.Right;
						if ( (controls[i].dwFlags1 & (int) ControlFlag.CF1_ATTRIB_CENTER ) == (int) ControlFlag.CF1_ATTRIB_CENTER)
								 textX.Alignment = Alignment.Center;
						Form1.Controls.Add(textX);
						controls[i].TextBoxControl = textX;
						// Must come after TextBoxControl is assigned, because GetCookie writes a
						// stored cookie value into it for control ids of 10000 and above.
						GetCookie(controls[i]);
						break;
					// Items are added later by SetItemText through AddComboboxItems, and the
					// selection by SetItemState.
					case (int) CtrlType.CT_DROP_DOWN_LIST:
						SelectionList combo = new SelectionList();
						combo.Rows = 4;
						combo.EnableViewState = false;
						combo.BreakAfter = ((controls[i].dwFlags1 & (int) ControlFlag.CF1_NO_BREAK) != (int) ControlFlag.CF1_NO_BREAK);
						Form1.Controls.Add(combo);
						HandleFont(controls[i], combo.Font);
						controls[i].combo = combo;
						break;
					// A checkbox is a one-item SelectionList. Items[0] holds both the caption and
					// the checked state, which CompareControlStates and SetItemState read and
					// write.
					case (int) CtrlType.CT_CHECKBOX:
						SelectionList checkbox = new SelectionList();
						checkbox.Rows = 1;
						checkbox.EnableViewState = false;
						checkbox.SelectType = ListSelectType.CheckBox;
						checkbox.Items.Add(controls[i].sText);
						Form1.Controls.Add(checkbox);
						HandleFont(controls[i], checkbox.Font);
						controls[i].check = checkbox;
						break;
					// A selection raises ItemCommand, which goes through ListX_ItemCommand to
					// SelectListboxItem and a WM_COMMAND.
					case (int) CtrlType.CT_LISTBOX:
						List listbox = new List();
						listbox.ItemCommand += new ListCommandEventHandler(ListX_ItemCommand);
						listbox.EnableViewState = false;
						Form1.Controls.Add(listbox);
						HandleFont(controls[i], listbox.Font);
						controls[i].list = listbox;
						break;
					case (int) CtrlType.CT_PUSHBUTTON:
					case (int) CtrlType.CT_OWNERDRAWBUTTON:
						{
							Command buttonX = new Command();
							buttonX.Text = controls[i].sText;
							buttonX.EnableViewState = false;
							// Owner-drawn buttons use "image url,caption", split at the first
							// comma.
							if ( controls[i].nType == (int) CtrlType.CT_OWNERDRAWBUTTON ) {
								buttonX.ImageUrl = SplitText(controls[i].sText, 1);
								buttonX.Text = SplitText(controls[i].sText, 2);
							}
							buttonX.BreakAfter = ((controls[i].dwFlags1 & (int) ControlFlag.CF1_NO_BREAK) != (int) ControlFlag.CF1_NO_BREAK);
							buttonX.Click += new EventHandler(ButtonX_Click);
							HandleFont(controls[i], buttonX.Font);
							Form1.Controls.Add(buttonX);
							controls[i].CommandButton = buttonX;
						}
						break;

				}

			}
			return true;
		}

		private String MakeCompleteImagePath(String sRelPath) {
			String sURL;

			string pServer  = Request.ServerVariables["SERVER_NAME"];
			string pPath    = Request.ServerVariables["URL"];
			string pHttps   = Request.ServerVariables["HTTPS"];
			// Only "on" or "ON" selects https; any other value, null included, gives http.
			if ( pHttps != "on" && pHttps != "ON" )
				pHttps = "http://";
			else
				pHttps = "https://";

			int i = pPath.LastIndexOf('/');
			if ( i < 0 )
				return sRelPath;
			else {
				pPath = pPath.Substring(0,i+1);
				sURL = pHttps + pServer + pPath + sRelPath; 
				sURL = sURL.Replace('\\', '/');
				return sURL;
			}
		}

		/// <summary>
		/// The match is case-sensitive, so "&lt;br&gt;" in lower case does not cause a TextView.
		/// </summary>
		private bool ContainFormat(String sText) {
			if ( sText.IndexOf("<BR>") >= 0 )
				return true;
			else if ( sText.IndexOf("\r\n") >= 0 )
				return true;
			else 
				return false;
		}

		/// <summary>
		/// Splits at the first comma: part 1 is the text before it, and any other part number gives
		/// the text after it. For example, "a,b,c" gives "a" and "b,c". Without a comma, part 1 is
		/// empty and the other parts return the whole text.
		/// </summary>
		private String SplitText(String sText, int nPart) {
			int n = sText.IndexOf(','); // Check for BMP & ALT text
			if ( n < 0 )
				if ( nPart == 1 )
					return "";
				else 
					return sText;
			else 
				if ( nPart == 1 )
					return sText.Substring(0, n);
				else 
					return sText.Substring(n+1);
		}

		/// <summary>
		/// Linear search that returns the first color with a matching id, or null if the table is
		/// missing or has no match.
		/// </summary>
		private WtsColor FindColor(int id) {
			if ( m_colors != null ) {
				for ( int i=0; i<m_colors.Length; i++ ) {
					if ( id == m_colors[i].ColorId )
						return m_colors[i];
				}
			}
			return null;
		}

		private WtsFont	FindFont(int id) {
			if ( m_fonts != null ) {
				for ( int i=0; i<m_fonts.Length; i++ ) {
					if ( id == m_fonts[i].FontId )
						return m_fonts[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Bold only when the control names a font that is found and has FF_BOLD. Font id 0 or a
		/// missing font gives False.
		/// </summary>
		private BooleanOption IsBold(WtsControl c) {
			if ( c.nFont != 0 ) {
				WtsFont font = FindFont(c.nFont);
				if ( font != null && (font.wFlags & FontFlags.FF_BOLD) == FontFlags.FF_BOLD )
					return BooleanOption.True;
			}
			return BooleanOption.False;
		}

		private BooleanOption IsItalic(WtsControl c) {
			if ( c.nFont != 0 ) {
				WtsFont font = FindFont(c.nFont);
				if ( font != null && (font.wFlags & FontFlags.FF_ITALIC) == FontFlags.FF_ITALIC )
					return BooleanOption.True;
			}
			return BooleanOption.False;
		}

		/// <summary>
		/// Font id 0 gives Generic.DEFAULT_FONT. A font id that is set but not found, or a font
		/// with an empty family, keeps the name passed in.
		/// </summary>
		private String FontName(WtsControl c, String sName) {
			if ( c.nFont != 0 ) {
				WtsFont font = FindFont(c.nFont);
				if ( font != null && font.sFamily.Length > 0 ) 
					return font.sFamily;
			}
			else
				sName = Generic.DEFAULT_FONT;
			return sName;
		}

		/// <summary>
		/// Maps point size to three steps: up to 80 is Small, 81 to 159 is Normal, and 160 or more
		/// is Large, so 100 gives Normal. Font id 0 gives Small, while a missing font or a size of
		/// 0 or less gives NotSet.
		/// </summary>
		private FontSize Size(WtsControl c){
			if ( c.nFont != 0 )
			{
				WtsFont font = FindFont(c.nFont);
				if ( font != null && font.nPointSize > 0 )
				{
					if ( font.nPointSize <= 80 )   return FontSize.Small;
					if ( font.nPointSize > 80 && font.nPointSize < 160)  return FontSize.Normal;
					if ( font.nPointSize >= 160 )  return FontSize.Large;
				}
			}
			else
				return FontSize.Small;
			return FontSize.NotSet;
		}

		/// <summary>
		/// Overwrites all four font properties, so earlier settings on the control's font do not
		/// survive.
		/// </summary>
		private void HandleFont(WtsControl c, FontInfo f) {
			f.Bold = IsBold(c);
			f.Italic = IsItalic(c);
			f.Name = FontName(c, f.Name);
			f.Size = Size(c);
		}

		/// <summary>
		/// Called from SetItemState for edit controls only. Bits 4 to 13 of intype carry the
		/// maximum length: intype 0x0140 gives (0x0140 &amp; 0x3FFF) &gt;&gt; 4 = 20. A length of 0
		/// leaves MaxLength as it was.
		/// </summary>
		private void HandleIntype(WtsControl c, short intype) {
			if ( (intype & (int) TypeStandard.ITYPE_NUMERIC ) == (int) TypeStandard.ITYPE_NUMERIC )
				c.TextBoxControl.Numeric = true;
			else
				c.TextBoxControl.Numeric = false;
			int nMaxLen = ((intype & 0x3FFF) >> 4);
			if (nMaxLen > 0)
				c.TextBoxControl.MaxLength = nMaxLen;
		}

		/// <summary>
		/// An index of 0 or less, or one that is not in the color table, returns def unchanged. A
		/// color that is found becomes an opaque RGB color.
		/// </summary>
		private System.Drawing.Color GetColor(WtsControl c, bool bForeColor, System.Drawing.Color def) {
			System.Drawing.Color color;
			WtsColor fc = null;
			if (bForeColor){
				if (c.ForeColorIndex > 0)
					fc = FindColor(c.ForeColorIndex);
			} 
			else{
				if (c.BackColorIndex > 0)
					fc = FindColor(c.BackColorIndex);
			}

			if (fc != null) 
				color = System.Drawing.Color.FromArgb(fc.red, fc.green, fc.blue);
			else
				color = def;
			return color;
		}

		/// <summary>
		/// Appends sText as a zero-terminated string and returns where it starts. Starting from
		/// offset and length 0, "abc" gives a 4-byte block 'a','b','c',0 and returns 0; a following
		/// "xy" grows the block to 7 bytes and returns 4. The terminator is the zero a new byte
		/// array already holds.
		/// </summary>
		private int AddControlData (String sText) {
			byte[]	tmpBlock;
			int		nOffset = m_nOffset;
			m_nTextLen += (sText.Length + 1); // To add 0-character
			tmpBlock = new byte[m_nTextLen];
			if ( m_nOffset != 0 )
				PackStruct.MemCopy(m_btTextBlock, 0, tmpBlock, 0, m_nOffset);
			PackStruct.MemCopy(CvtAnsiToString.ToBytes(sText.ToCharArray()), 0, tmpBlock, m_nOffset, sText.Length);
			m_nOffset = m_nTextLen;
			m_btTextBlock = tmpBlock;
			return nOffset;
		}

		/// <summary>
		/// Runs at the start of every ExecuteEvent through CompareState. It clears all bModified
		/// marks and sets nTextOffset to -1, meaning no text is sent for that control, and starts a
		/// new one-byte text block.
		/// </summary>
		private void InitControlData() {
			m_nOffset = 0;
			m_btTextBlock = new Byte[1];
			for ( int i=0; i<m_controls.Length; i++ ){
				m_controls[i].bModified = false;
				m_controls[i].nTextOffset = -1;
			}
		}

		/// <summary>
		/// Form name from ViewState, else Session, cut at its first '.', followed by the control
		/// id. For example, form "order.d" and id 10005 give "order10005", and a missing form name
		/// gives just "10005".
		/// </summary>
		private String MakeCookieID(WtsControl c) {
			String sCookieName, sProgram="";
			if ( this.ViewState["FORM"] != null )
				sProgram = this.ViewState["FORM"].ToString();
			else if ( this.Session["FORM"] != null )
				sProgram = this.Session["FORM"].ToString();
			int n = sProgram.IndexOf('.');
			if ( n != -1 )
				sProgram = sProgram.Substring(0, n);
			sCookieName = sProgram + c.nCtrlID.ToString();
			return sCookieName;
		}

		/// <summary>
		/// Only ids of 10000 and above are stored. The cookie holds the edit's current text and
		/// expires 30 days from now. CompareControlData calls this when an edit's text changes.
		/// </summary>
		private void SaveCookie(WtsControl c) {
			if (c.nCtrlID >= 10000){
				String sCookieName = MakeCookieID(c);
				if (sCookieName.Length > 0){
					Response.Cookies[sCookieName].Value = c.TextBoxControl.Text;
					Response.Cookies[sCookieName].Expires = DateTime.Now.AddDays(30);
				}
			}
		}

		/// <summary>
		/// Counterpart of SaveCookie, called while MakeControls builds an edit. It replaces the
		/// text from the descriptor with the cookie value when one is present.
		/// </summary>
		private void GetCookie(WtsControl c) {
			if (c.nCtrlID >= 10000){
				String sCookieName = MakeCookieID(c);
				if (sCookieName.Length > 0){
					if ( Request.Cookies[sCookieName] != null ){
						String val = Request.Cookies[sCookieName].Value;
						c.TextBoxControl.Text = val;
					}
				}
			}
		}

		/// <summary>
		/// For each edit, compares the control's text with the descriptor's sText. On a difference
		/// it marks the descriptor modified, takes the new text, appends it to the text block,
		/// records the offset for the packet and saves the cookie. Other control types are skipped.
		/// </summary>
		private bool CompareControlData() {
			for ( int i=0; i<m_controls.Length; i++ ) {
				switch ( m_controls[i].nType ) {
				case (int) CtrlType.CT_EDIT:
				case (int) CtrlType.CT_MULTILINE_EDIT:
					if ( m_controls[i].TextBoxControl.Text != m_controls[i].sText ) {
						m_controls[i].bModified = true;
						m_controls[i].sText = m_controls[i].TextBoxControl.Text;
						m_controls[i].nTextOffset = AddControlData(m_controls[i].TextBoxControl.Text);
						SaveCookie(m_controls[i]);
					}
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// List boxes report nCurSel, set by SelectListboxItem, when it is not -1, and drop-downs
		/// report SelectedIndex when it is not -1. Checkboxes are always reported as 1 or 0 and
		/// marked modified, whether or not they changed. The index goes in dwStateHigh with
		/// SCS_INDEXED in dwStateLow.
		/// </summary>
		private bool CompareControlStates() {
			for ( int i=0; i<m_controls.Length; i++ ) {
				switch ( m_controls[i].nType ) {
				case (int) CtrlType.CT_LISTBOX:
					if ( m_controls[i].nCurSel != -1 ) {
						m_controls[i].dwStateHigh = (short) m_controls[i].nCurSel;
						m_controls[i].dwStateLow = SetControlState.SCS_INDEXED;
						m_controls[i].bModified = true;
					}
					break;
				case (int) CtrlType.CT_DROP_DOWN_LIST:
					if ( m_controls[i].combo.SelectedIndex != -1) {
						m_controls[i].dwStateHigh = (short) m_controls[i].combo.SelectedIndex;
						m_controls[i].dwStateLow = SetControlState.SCS_INDEXED;
						m_controls[i].bModified = true;
					}
					break;
				case (int) CtrlType.CT_CHECKBOX:
						if ( m_controls[i].check.Items[0].Selected == true )
							m_controls[i].dwStateHigh = 1;
						else 
							m_controls[i].dwStateHigh = 0;
						m_controls[i].dwStateLow = SetControlState.SCS_INDEXED;
						m_controls[i].bModified = true;
						break;
				}
			}
			return true;
		}
		/// <summary>
		/// Always resets the marks first. With bFlag false, as for WM_INITDIALOG, nothing is
		/// collected, so the packet reports no modified controls.
		/// </summary>
		private bool CompareState(bool bFlag) {
			InitControlData();
			if (bFlag){
				CompareControlStates();
				CompareControlData();
			}
			return true;
		}

		/// <summary>
		/// Returns the index of the first descriptor with this id, or -1.
		/// </summary>
		private int FindCtrlID(int nCtrlID) {
			for ( int i=0; i<m_controls.Length; i++ ) {
				if ( m_controls[i].nCtrlID == nCtrlID )
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Replaces all list items with the strings PackStruct extracts from the reply's text block
		/// at nTextOffset.
		/// </summary>
		private void AddListboxItems(int iSlot, int nTextOffset, byte[] btTexts) {
			String[] texts = PackStruct.ExtractListItems(nTextOffset, btTexts);
			int i;

			MobileListItemCollection list = m_controls[iSlot].list.Items;
			list.Clear();
			for ( i=0; i<texts.Length; i++ ) {
				list.Add(texts[i]);
			}
		}

		/// <summary>
		/// Same as AddListboxItems, but for the drop-down's items.
		/// </summary>
		private void AddComboboxItems(int iSlot, int nTextOffset, byte[] btTexts) {
			String[] texts = PackStruct.ExtractComboItems(nTextOffset, btTexts);

			MobileListItemCollection list = m_controls[iSlot].combo.Items;
			list.Clear();
			for ( int i=0; i<texts.Length; i++ ) {
				list.Add(texts[i]);
			}
		}

		/// <summary>
		/// Accepts digits, spaces, hyphens, and '+' only as the first character. For example, "+12
		/// 345-678" is returned unchanged, while "(08)123" returns "". An empty input returns "",
		/// which callers treat as rejected.
		/// </summary>
		private String ValidatePhone(String sNum) {
			for ( int i=0; i<sNum.Length; i++ ) {
				if ( sNum[i] == ' ' ) continue;
				if ( sNum[i] == '-' ) continue;
				if ( sNum[i] == '+' && i == 0 ) continue;
				if ( sNum[i] <= '9' && sNum[i] >= '0' ) continue;
				return "";
			}
			return sNum;
		}

		/// <summary>
		/// Records the index so that CompareControlStates reports it. wParam is built with the
		/// control id in the low word and LBN_DBLCLK in the high word; lParam is 1.
		/// </summary>
		private void SelectListboxItem(int iSlot, int nIndex) {
			int lp;
			PackStruct p = new PackStruct();
			m_controls[iSlot].nCurSel = nIndex;
			lp = p.MAKELONG((ushort) m_controls[iSlot].nCtrlID, Generic.LBN_DBLCLK);
			ExecuteEvent(WM_COMMAND, lp, 1);
		}
	
		/// <summary>
		/// For non-list controls, reads bytes from nTextOffset up to a zero or the end of the
		/// block. For example, "ab\0cd\0" at offset 3 gives "cd". The text is stored in sText and
		/// pushed into whichever control the type and flags select. Lists and drop-downs instead
		/// get all their items rebuilt.
		/// </summary>
		private void SetItemText(int iSlot, int nTextOffset, byte[] btTexts) {
			if ( m_controls[iSlot].nType != (int) CtrlType.CT_DROP_DOWN_LIST &&
				 m_controls[iSlot].nType != (int) CtrlType.CT_LISTBOX ) {
				int n = 0;
				int i;
				for ( i=nTextOffset; i<btTexts.Length && btTexts[i] != 0; i++)
					n++;
				byte[] b = new byte [n];
				PackStruct.MemCopy(btTexts, nTextOffset, b, 0, n);
				m_controls[iSlot].sText = CvtAnsiToString.StripCRLF(CvtAnsiToString.ToText(b));
				switch ( m_controls[iSlot].nType ) {
				case (int) CtrlType.CT_LABEL:
					if ( (m_controls[iSlot].dwFlags1 & (int) ControlFlag.CF1_EVENTFLAG) == (int) ControlFlag.CF1_EVENTFLAG) {
						if (( m_controls[iSlot].dwFlags1 & (int) ControlFlag.CF1_LINK_BUTTON) == (int) ControlFlag.CF1_LINK_BUTTON) {
							String s = m_controls[iSlot].sText;
							// Drops the first character without checking that it is '@';
							// MakeControls only made a Link when it was.
							if ( s.Length > 0 )
								s = s.Substring(1);// Skip start-char
							m_controls[iSlot].link.Text = SplitText(s, 1);
							m_controls[iSlot].link.NavigateUrl = Server.HtmlEncode(SplitText(s, 2));
						}
						else 
							m_controls[iSlot].CommandButton.Text =m_controls[iSlot].sText;
					} else if (( m_controls[iSlot].dwFlags1 & (int) ControlFlag.CF1_PHONE_CALL) == (int) ControlFlag.CF1_PHONE_CALL) {
						if ( ValidatePhone(m_controls[iSlot].sText).Length > 0 )
							m_controls[iSlot].phone.PhoneNumber = ValidatePhone(m_controls[iSlot].sText);
						else 
							m_controls[iSlot].phone.Visible = false;
					} else if (( m_controls[iSlot].dwFlags1 & (int) ControlFlag.CF1_IS_TEXTVIEW) == (int) ControlFlag.CF1_IS_TEXTVIEW) {
						m_controls[iSlot].TextViewControl.Text = m_controls[iSlot].sText;
					}
					else
						m_controls[iSlot].LabelControl.Text = m_controls[iSlot].sText;
					break;
				case (int) CtrlType.CT_PUSHBUTTON:
				case (int) CtrlType.CT_OWNERDRAWBUTTON:
					m_controls[iSlot].CommandButton.Text = m_controls[iSlot].sText;
					if ( m_controls[iSlot].nType == (int) CtrlType.CT_OWNERDRAWBUTTON ) {
						m_controls[iSlot].CommandButton.ImageUrl = SplitText(m_controls[iSlot].sText, 1);
						m_controls[iSlot].CommandButton.Text = SplitText(m_controls[iSlot].sText, 2);
					}
					break;
				case (int) CtrlType.CT_EDIT:
				case (int) CtrlType.CT_MULTILINE_EDIT:
					m_controls[iSlot].TextBoxControl.Text = m_controls[iSlot].sText;
					break;
				case (int) CtrlType.CT_CHECKBOX:
					m_controls[iSlot].check.Items[0].Text = m_controls[iSlot].sText;
					break;
				// Unlike MakeControls, this uses the path as given, with no scheme, host or
				// directory prefix.
				case (int) CtrlType.CT_IMAGE:
					String url = SplitText(m_controls[iSlot].sText, 1);
					if (url.Length <= 0){
						m_controls[iSlot].image.ImageUrl = m_controls[iSlot].sText;
					}
					else {
						m_controls[iSlot].image.ImageUrl = url;
						m_controls[iSlot].image.AlternateText = SplitText(m_controls[iSlot].sText, 2);
					}
					break;
				}
			}
			else 
			if (m_controls[iSlot].nType == (int) CtrlType.CT_LISTBOX)
				AddListboxItems(iSlot, nTextOffset, btTexts);
			else 
			if (m_controls[iSlot].nType ==  (int) CtrlType.CT_DROP_DOWN_LIST)
				AddComboboxItems(iSlot, nTextOffset, btTexts);
		}

		/// <summary>
		/// Returns false if the control or any ancestor reachable through nParentID has bVisible
		/// false, and true otherwise. The walk stops at a parent id of 0 or one not found in the
		/// form. For example, a visible label inside hidden group 5 gives false.
		/// </summary>
		private bool GetParentVisible(int iSlot, bool bDefVal) {
			bool bRet = bDefVal;
			if ( bDefVal == false )
				return bDefVal;
			if (m_controls[iSlot].nParentID != 0) {
				int iParent;
				if ((iParent = FindCtrlID ((int) m_controls[iSlot].nParentID)) != -1 )
					return GetParentVisible(iParent, m_controls[iParent].bVisible);
				else
					bRet = m_controls[iSlot].bVisible;
			}
			else
				bRet = m_controls[iSlot].bVisible;
			return bRet;
		}

		/// <summary>
		/// The ST_INVISIBLE bit only sets bVisible here; SetVisibleState applies it later. The high
		/// word of dwState selects the checkbox state (1 means checked) and the drop-down index.
		/// For example, 0x00030000 selects item 3, and a high word of 0xFFFF becomes -1 through the
		/// short cast.
		/// </summary>
		private void SetItemState(ControlData cd, int iSlot) {
			bool bVisible;
			if ( (cd.dwState & (ushort) State.ST_INVISIBLE) == (ushort) State.ST_INVISIBLE)
				bVisible = false;
			else
				bVisible = true;
			
			switch ( m_controls[iSlot].nType ) {
				case (int) CtrlType.CT_EDIT:
				case (int) CtrlType.CT_MULTILINE_EDIT:
					HandleIntype(m_controls[iSlot], cd.intype);
					break;
				case (int) CtrlType.CT_CHECKBOX:
					m_controls[iSlot].check.Items[0].Selected = PackStruct.HIWORD((uint)cd.dwState) == 1;
					m_controls[iSlot].dwStateHigh = (short) PackStruct.HIWORD ((uint) cd.dwState);
					break;
				case (int) CtrlType.CT_DROP_DOWN_LIST:
					m_controls[iSlot].combo.SelectedIndex = (m_controls[iSlot].dwStateHigh = (short) PackStruct.HIWORD ((uint) cd.dwState));
					break;
			}
			m_controls[iSlot].bVisible = bVisible;

		}

		/// <summary>
		/// Applies the combined visibility from GetParentVisible to whichever mobile control the
		/// type and flags select. A phone-call label with an empty number stays hidden even when
		/// visible.
		/// </summary>
		private void SetVisibleState(int iSlot) {
			bool bVisible = GetParentVisible(iSlot, m_controls[iSlot].bVisible);

			switch ( m_controls[iSlot].nType ) {
				case (int) CtrlType.CT_LABEL:
					if ( (m_controls[iSlot].dwFlags1 & (int) ControlFlag.CF1_EVENTFLAG) == (int) ControlFlag.CF1_EVENTFLAG) {
						if ( (m_controls[iSlot].dwFlags1 & (int) ControlFlag.CF1_LINK_BUTTON ) == (int) ControlFlag.CF1_LINK_BUTTON )
							m_controls[iSlot].link.Visible = bVisible;
						else
							m_controls[iSlot].CommandButton.Visible = bVisible;
					}
					else
					if ( (m_controls[iSlot].dwFlags1 & (int) ControlFlag.CF1_PHONE_CALL) == (int) ControlFlag.CF1_PHONE_CALL) {
						if ( m_controls[iSlot].phone.PhoneNumber.Length > 0) 
							m_controls[iSlot].phone.Visible = bVisible;
						else
							m_controls[iSlot].phone.Visible = false;
					}
					else
					if ( (m_controls[iSlot].dwFlags1 & (int) ControlFlag.CF1_IS_TEXTVIEW ) == (int) ControlFlag.CF1_IS_TEXTVIEW )
						m_controls[iSlot].TextViewControl.Visible = bVisible;
					else
						m_controls[iSlot].LabelControl.Visible = bVisible;
					break;
				case (int) CtrlType.CT_IMAGE:
					m_controls[iSlot].image.Visible = bVisible;
					break;
				case (int) CtrlType.CT_PUSHBUTTON:
				case (int) CtrlType.CT_OWNERDRAWBUTTON:
					m_controls[iSlot].CommandButton.Visible = bVisible;
					break;
				case (int) CtrlType.CT_EDIT:
				case (int) CtrlType.CT_MULTILINE_EDIT:
					m_controls[iSlot].TextBoxControl.Visible = bVisible;
					break;
				case (int) CtrlType.CT_LISTBOX:
					m_controls[iSlot].list.Visible = bVisible;
					break;
				case (int) CtrlType.CT_CHECKBOX:
					m_controls[iSlot].check.Visible = bVisible;
					break;
				case (int) CtrlType.CT_DROP_DOWN_LIST:
					m_controls[iSlot].combo.Visible = bVisible;
					break;
			}
		}

		/// <summary>
		/// Records with ids not in the form are ignored, and a negative nTextOffset means the text
		/// is unchanged. Visibility is applied to every control only after all records are
		/// processed, so a parent hidden later in the same reply still hides its children. Always
		/// returns 0.
		/// </summary>
		private int SetControlDataX(ControlData[] ctrls, byte[] btTexts) {
			int iSlot;
			
			int i = 0;
			for ( ; i<ctrls.Length; i++ ) {
				if ( (iSlot = FindCtrlID(ctrls[i].ControlId)) != -1) {
					if ( ctrls[i].nTextOffset >= 0 )
						SetItemText(iSlot, ctrls[i].nTextOffset, btTexts);
					SetItemState(ctrls[i], iSlot);
				}
			}
			for ( int k=0; k<m_controls.Length; k++) 
				SetVisibleState(k);
			return 0;
		}

		/// <summary>
		/// Reply layout: a ProtoFld header, nControls records of STRUCT_SIZE bytes starting at
		/// nOffsetControls, then the text block up to the end of the buffer. With, say, offset 40,
		/// size 20, three records and 150 bytes, the texts are bytes 100 to 149, and record offsets
		/// count from byte 100.
		/// </summary>
		private int SetControlData(byte[] btResult) {
			int nRet = 0;
			ProtoFld pf = new ProtoFld();
			PackStruct p = new PackStruct();
			pf.FromByte(btResult);
			if (pf.nControls > 0) {
				ControlData[] ctrls;
				ctrls = p.ExtractControls(pf, btResult);
				int nLen = btResult.Length-(pf.nOffsetControls + (ControlData.STRUCT_SIZE * pf.nControls));
				Byte[] texts = new Byte[nLen];
				PackStruct.MemCopy(btResult, pf.nOffsetControls + (ControlData.STRUCT_SIZE * pf.nControls), texts, 0, nLen);
				nRet = SetControlDataX(ctrls, texts);
			}
			return nRet;
		}		

		/// <summary>
		/// Stores the next form's name, arguments and flags in Session and transfers to go.aspx.
		/// Server.Transfer ends execution of this request, so the return below is reached only when
		/// the reply has no exec items.
		/// </summary>
		private int LoadPage(byte[] btResult) {
			ProtoFld pf = new ProtoFld();
			PackStruct p = new PackStruct();
			pf.FromByte(btResult);
			if (pf.nExecItems > 0) {
				LoadDesc ld = p.ExtractLoadPacket(pf, btResult);
				Session["FORM"] = ld.sProgram;
				Session["ARGS"] = ld.sArgs;
				Session["FLAGS"] = ld.dwFlags.ToString();

				Page.Response.Clear();
				Server.Transfer("go.aspx");
			}
			return 0;
		}

		/// <summary>
		/// Returns -1 with m_sErrMsg set when the high word of the opcode is the error code.
		/// Otherwise it applies control updates, returns 1 for OP_CLOSEFORM, and loads a new page
		/// when exec items are present. ExecuteEvent only acts on -1.
		/// </summary>
		private int ParseEventResults(byte[] btResult) {
			ProtoFld pf = new ProtoFld();
			int nRes = 0;
			pf.FromByte(btResult);
			if ( PackStruct.HIWORD((uint) pf.nOpCode) == ONLINE_ERR) {
				m_sErrMsg = pf.GetErrMsg(btResult);
				return -1;
			}
			if (pf.nControls > 0)
				nRes = SetControlData(btResult);
			if (pf.nOpCode == OP_CLOSEFORM)
				return 1;	// Close event
			if (pf.nExecItems > 0)
				nRes = LoadPage(btResult);
			return nRes;
		}
	
		/// <summary>
		/// CompareState must run first so that the text block and the modified marks reflect the
		/// posted input before MakeControlPacket packs them. A transport failure or an error reply
		/// sends the user to SysErr.aspx, with the message passed in Session when there is one.
		/// </summary>
		private bool ExecuteEvent(int iMsg, int wp, int lp){
			CompareState(iMsg != WM_INITDIALOG);
			PackStruct p = new PackStruct();
			ProtoFld pf = new ProtoFld();
			Event ev = new Event();
			int n = -1;
			pf.DialogId = m_dwDlgID ;
			ev.uiMsg = iMsg;
			ev.WParam = wp;
			ev.LParam = lp;
			if (m_c.Event(p.MakeControlPacket(pf, ev, m_controls, m_btTextBlock)))
				n = ParseEventResults(m_c.m_btResult);
			else {
				m_sErrMsg = m_c.m_sErrMsg; 
			}
			if ( n == -1) {
				if ( m_sErrMsg != null )
					Session["ERRORMSG"] = m_sErrMsg;
				Server.Transfer("SysErr.aspx");
			}
			return true;
		}

		/// <summary>
		/// settings.ini is tried first; the registry is read only when the file set no value. The
		/// login and password default to a single space, so with nothing in Session and args "x"
		/// the result is "' ' ' ' 'x'". Empty or zero results fall back to wlogin.d, localhost and
		/// port 5000.
		/// </summary>
		private void GetStartParams(ref String sInetAddr, ref int nPort, ref String sStartDlg, ref String sArgs ) {
			String ArgsStr = "";
			String LoginStr = " ";
			String PasswdStr = " ";
      m_sLogDir = "";
			if ( false == GetStartParamsFile(ref sInetAddr, ref nPort, ref sStartDlg, ref ArgsStr) ) 
				GetStartParamsReg(ref sInetAddr, ref nPort, ref sStartDlg, ref ArgsStr);
			if ( Session["LOGINID"] != null )
				LoginStr = Session["LOGINID"].ToString();
			if ( Session["PASSWD"] != null )
				PasswdStr = Session["PASSWD"].ToString();
			sArgs = String.Format ("'{0}' '{1}' '{2}'", LoginStr, PasswdStr, ArgsStr);
			if (sStartDlg.Length <= 0)
				sStartDlg = "wlogin.d";
			if (sInetAddr.Length <= 0)
				sInetAddr = "localhost";
			if (nPort == 0)
				nPort = 5000;
 		}

		/// <summary>
		/// Appends a backslash unless the string is empty or already ends with one.
		/// </summary>
		String AddSlash(String sDir) {
			if ( sDir.Length > 0 && sDir[sDir.Length-1] != '\\' )
				return sDir + @"\";
			else 
				return sDir;
		}

		/// <summary>
		/// Reads settings.ini from the directory MapPath(null) returns for this request. Keys match
		/// by substring of the lower-cased line, so a line whose key merely contains "port" also
		/// sets the port. The value is everything after the first '=', untrimmed; Int32.Parse
		/// accepts surrounding spaces, so "Port = 5001" gives 5001. Any exception ends reading but
		/// keeps values already set. Returns true if any key was found.
		/// </summary>
		private bool GetStartParamsFile(ref String sInetAddr, ref int nPort, ref String sStartDlg, ref String sArgs ){
			String sDir;
			String sFileName;
			bool bInit = false;

            sDir = AddSlash(HttpContext.Current.Server.MapPath(null));
            sFileName = sDir + "settings.ini";
			if ( File.Exists(sFileName) ) {
				try {
					StreamReader sr = new StreamReader(sFileName);
					String sLine;
					while ((sLine = sr.ReadLine()) != null) {
						String sKey = sLine.ToLower();
						int n;
						if ( sKey.IndexOf("inetaddr") >= 0 )
							if ((n = sLine.IndexOf("=")) > 0) { 
								sInetAddr = sLine.Substring(n+1); 
								bInit = true;	
							}
						if ( sKey.IndexOf("port") >= 0 )
							if ((n = sLine.IndexOf("=")) > 0) { 
								nPort = Int32.Parse(sLine.Substring(n+1)); 
								bInit = true;	
							}
						if ( sKey.IndexOf("startdlg") >= 0 )
							if ((n = sLine.IndexOf("=")) > 0) { 
								sStartDlg = sLine.Substring(n+1); 
								bInit = true;	
							}
						if ( sKey.IndexOf("args") >= 0 )
							if ((n = sLine.IndexOf("=")) > 0) { 
								sArgs = sLine.Substring(n+1); 
								bInit = true;	
							}
						if ( sKey.IndexOf("logdir") >= 0 )
							if ((n = sLine.IndexOf("=")) > 0) { 
								m_sLogDir = sLine.Substring(n+1); 
								bInit = true;	
							}
					}
					sr.Close();
				} catch (System.Exception) { }
			}
			return bInit;
		}

		/// <summary>
		/// Looks for an HKLM key under the fixed Software path, named after the URL's directory:
		/// "/app/p.aspx" gives "app", and a URL whose only '/' is at the start gives "mobile". If
		/// that key is missing, it tries SERVER_NAME plus the directory with '/' turned into '_',
		/// for example "host_app". Note the value name "start", where settings.ini uses "startdlg".
		/// </summary>
		private void GetStartParamsReg(ref String sInetAddr, ref int nPort, ref String sStartDlg, ref String sArgs ) {
			Object Value;
			String sServer = Request.ServerVariables["URL"];
			int iLen = sServer.LastIndexOf('/');
			if ( iLen <= 0 )
				sServer = "mobile";
			else {
				sServer = sServer.Substring(0, iLen+1);
				sServer = sServer.Trim('/');
			}
			sServer = "Software\\fenbezo\\dotnet\\" + sServer;
			Microsoft.Win32.RegistryKey RK =Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sServer);
			// Both values are cleared even if no key is found, so the defaults in GetStartParams
			// apply.
			sStartDlg = "";
			m_sLogDir = "";

			if ( RK == null ){
				sServer = HttpContext.Current.Request.ServerVariables["SERVER_NAME"];
				sServer = sServer + Request.ServerVariables["URL"];
				iLen = sServer.LastIndexOf('/');
				if ( iLen >= 0 ) {
					sServer = sServer.Substring(0, iLen+1);
					sServer = sServer.Trim('/');
				}
				sServer = sServer.Replace("/", "_");
				sServer = "Software\\fenbezo\\dotnet\\" + sServer;
				RK =Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sServer);
			}

			if ( RK != null  ) {
				Value = RK.GetValue("inetaddr");
				if (Value != null)
					sInetAddr = Value.ToString();
				Value = RK.GetValue("port");
				if (Value != null)
					nPort = Int32.Parse(Value.ToString());
				Value = RK.GetValue("start");
				if (Value != null)
					sStartDlg = Value.ToString();
				Value = RK.GetValue("args");
				if (Value != null)
					sArgs = Value.ToString();
				Value = RK.GetValue("logdir");
				if (Value != null)
					m_sLogDir = Value.ToString();
				RK.Close();
			}
 		}

		/// <summary>
		/// Adds a red TextView to Form1 without clearing it or leaving the page.
		/// </summary>
		private void MakeErrPage(String sErrMsg){
			TextView textv = new TextView();
			textv.Text = sErrMsg;
			textv.ForeColor = Color.Red;
			Form1.Controls.Add(textv);
		}

		/// <summary>
		/// Writes one LogString line for the preferred MIME type, each adapter the device qualifies
		/// for, mobile status with screen size, JavaScript, cookies, voice-call support, and the
		/// user agent when present.
		/// </summary>
		private void LogDevice() {
			System.Web.Mobile.MobileCapabilities mc = (System.Web.Mobile.MobileCapabilities) Request.Browser;
			LogString(string.Format("Device info: {0}", mc.PreferredRenderingMime));
			if ( System.Web.UI.MobileControls.Adapters.HtmlPageAdapter.DeviceQualifies(System.Web.HttpContext.Current) )
				LogString(string.Format("Device info: HtmlPageAdapter"));
			if ( System.Web.UI.MobileControls.Adapters.ChtmlPageAdapter.DeviceQualifies(System.Web.HttpContext.Current) )
				LogString(string.Format("Device info: ChtmlPageAdapter"));
			if ( System.Web.UI.MobileControls.Adapters.UpWmlPageAdapter.DeviceQualifies(System.Web.HttpContext.Current) )
				LogString(string.Format("Device info: UpWmlPageAdapter"));
			if ( System.Web.UI.MobileControls.Adapters.WmlPageAdapter.DeviceQualifies(System.Web.HttpContext.Current) )
				LogString(string.Format("Device info: WmlPageAdapter"));
			if (mc.IsMobileDevice)
				LogString(string.Format("Device info: Mobil:Ja {0} {1} {2}x{3}", mc.MobileDeviceManufacturer, mc.MobileDeviceModel, mc.ScreenCharactersWidth, mc.ScreenCharactersHeight) );
			else
				LogString(string.Format("Device info: Mobil:Nej {0} {1} {2}x{3}", mc.MobileDeviceManufacturer, mc.MobileDeviceModel, mc.ScreenCharactersWidth, mc.ScreenCharactersHeight) );
			if ( Request.Browser.JavaScript )
				LogString(string.Format("Device info: JavaScript supportas"));
			else 
				LogString(string.Format("Device info: * JavaScript supportas ej *"));
			if ( Request.Browser.Cookies )
				LogString(string.Format("Device info: cookie supportas"));
			else 
				LogString(string.Format("Device info: * cookie supportas ej *"));
			if ( mc.CanInitiateVoiceCall )
				LogString(string.Format("Device info: CanInitiateVoiceCall supportas"));
			else 
				LogString(string.Format("Device info: * CanInitiateVoiceCall supportas ej *"));
			String str = Request.ServerVariables["HTTP_USER_AGENT"];
			if ( str != null )
				LogString(String.Format("HTTP_USER_AGENT:{0}", str));
		}

		/// <summary>
		/// A nonzero id from Global.m_global sends a WM_COMMAND for each descriptor with that id;
		/// the stored id is then reset to 0.
		/// </summary>
		private void CheckLinkClick() {
			int n = Global.m_global.GetCtrlID();
			if ( n != 0 ) {
				int i=0;
				for ( i=0; i<m_controls.Length; i++ ) {
					if (m_controls[i].nCtrlID == n) 
						ExecuteEvent(WM_COMMAND, m_controls[i].nCtrlID, 1);
				}
				Global.m_global.SetCtrlID(0);
			}
		}

		/// <summary>
		/// Handles the ?bm=&lt;control id&gt; links that MakeControls gives to clickable images, by
		/// sending a WM_COMMAND for the matching control.
		/// </summary>
		private void CheckImageClick() {
			String sCheck = Request.QueryString["bm"];
			if ( sCheck != null ) {
				sCheck = Server.HtmlEncode(sCheck);
				int i=0;
				for ( i=0; i<m_controls.Length; i++ ) {
					if (m_controls[i].nCtrlID == Int32.Parse(sCheck)) 
						ExecuteEvent(WM_COMMAND, m_controls[i].nCtrlID, 1);
				}
			}
		}

		/// <summary>
		/// The ScreenSize query value "small" gives -1 and "large" gives 1, in any case; any other
		/// value gives 0. Without the parameter, a non-mobile browser wider than 60 and taller than
		/// 20 characters counts as large, and anything else as small.
		/// </summary>
		private int CheckScreenSize() {
			String sSize = Request.QueryString["ScreenSize"];
			if ( sSize != null )
				sSize = Server.HtmlEncode(sSize);
			else {
				System.Web.Mobile.MobileCapabilities mc = (System.Web.Mobile.MobileCapabilities) Request.Browser;
				if ( mc.IsMobileDevice == false && mc.ScreenCharactersWidth > 60 && mc.ScreenCharactersHeight > 20 ) 
					sSize = "large";
				else
					sSize = "small";
			}
			if (sSize.ToLower() == "small")
				return -1;
			if (sSize.ToLower() == "large")
				return 1;
			else
				return 0;
		}

		/// <summary>
		/// Stores HTML-encoded query values in Session, where GetStartParams reads them into the
		/// start arguments; '&amp;' is stored as "&amp;amp;", for example.
		/// </summary>
		private void CheckQueryStringID() {
			String sLogin = Request.QueryString["login"];
			String sPasswd = Request.QueryString["passwd"];
			if ( sLogin != null) {
				sLogin = Server.HtmlEncode(sLogin);
				Session ["LOGINID"] = sLogin;
			}
			if ( sPasswd != null) {
				sPasswd = Server.HtmlEncode(sPasswd);
				Session ["PASSWD"] = sPasswd;
			}
		}

		/// <summary>
		/// No Session["TCP"] marks the first request of a session. Boot returns the port to use, or
		/// -1; that returned port is stored, not the configured one. Controls are built and
		/// WM_INITDIALOG is sent with wParam 0 only after LoadForm succeeds.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e) {
			if ( Session["TCP"] == null ) {
				m_c = new Connect();
				String sStartDlg = "";
				String sArgs = "";
				String sVersion = "";
				String sInetAddr = "";
				int nTcpPort = 0;
				bool bLarge = false;

				CheckQueryStringID();
				GetStartParams(ref sInetAddr, ref nTcpPort, ref sStartDlg, ref sArgs );
				LogString(String.Format("Session ID: {0} adress: {1}:{2}", 
					Session.SessionID, sInetAddr, nTcpPort));
				LogDevice();
				if ( CheckScreenSize() > 0 )
					bLarge = true;
				if ((nTcpPort = m_c.Boot(sInetAddr, nTcpPort, bLarge, sVersion)) == -1)
					MakeErrPage(m_c.m_sErrMsg);
				else {
					Session["INET"] = sInetAddr;
					Session["TCP"] = nTcpPort;
					if (m_c.LoadForm (sStartDlg, sArgs, 0)) {
						Session["FORM"] = sStartDlg;
						Session["ARGS"] = sArgs;
						Session["FLAGS"] = "0";
						ViewState["FORM"] = sStartDlg;
						ViewState["ARGS"] = sArgs;
						ViewState["FLAGS"] = "0";
                        m_dwDlgID = m_c.m_dwDlgID;
						m_controls = m_c.m_controls;
						m_fonts = m_c.m_fonts;
						m_colors = m_c.m_colors;
						MakeControls(m_controls );
						ExecuteEvent(WM_INITDIALOG, 0, 0);
					}
					else
						MakeErrPage(m_c.m_sErrMsg);
				}				
			}
			else {
				m_c = new Connect();
				String sInetAddr = Session["INET"].ToString();
				String sPort = Session["TCP"].ToString();
				String sStartDlg;
				String sArgs = "";
				String flags;
				int dwFlags = 0;
				bool bBack = false;
				// Without a form in ViewState, the form, arguments and flags come from Session, as
				// set by the first request or LoadPage, and are copied into ViewState. Only in
				// this case can bBack be true.
				if ( ViewState["FORM"] == null ){
					sStartDlg = Session["FORM"].ToString();
					sArgs =  Session["ARGS"].ToString();
					flags = Session["FLAGS"].ToString();
					dwFlags = Int32.Parse(flags);
					ViewState["FORM"] = sStartDlg;
					ViewState["ARGS"] = sArgs;
					ViewState["FLAGS"] = dwFlags.ToString();
					bBack = ((dwFlags & FF_STANDALONE) != FF_STANDALONE);
				}
				else {
					sStartDlg =  ViewState["FORM"].ToString();
					sArgs =  ViewState["ARGS"].ToString();
					flags = ViewState["FLAGS"].ToString();
					dwFlags = Int32.Parse(flags);
				}
				m_c.Attach(sInetAddr , Int32.Parse(sPort));
				if (m_c.LoadForm (sStartDlg, sArgs , dwFlags)) {
					m_dwDlgID = m_c.m_dwDlgID;
					m_controls = m_c.m_controls;
					m_fonts = m_c.m_fonts;
					m_colors = m_c.m_colors;
					MakeControls(m_controls );
					// wParam is 0 for a form loaded from Session without FF_STANDALONE and 1
					// otherwise. The link and image checks run after this, because they look
					// controls up in m_controls.
					ExecuteEvent(WM_INITDIALOG, (bBack ? 0 : 1) , 0);
					CheckLinkClick();
					CheckImageClick();
				}
				else
					MakeErrPage(m_c.m_sErrMsg);
			}
		}

		/// <summary>
		/// Finds the descriptor by reference equality with the sender and sends WM_COMMAND with the
		/// control id as wParam and lParam 1. It serves both push buttons and clickable labels
		/// rendered as Command.
		/// </summary>
		private void ButtonX_Click(object sender, System.EventArgs e) {
			for ( int i=0; i<m_controls.Length; i++ ) {
				if ( m_controls[i].CommandButton == sender ) {
					ExecuteEvent(WM_COMMAND, m_controls[i].nCtrlID, 1);
					break;
				}
			}		
		}

		private void LinkX_ServerClick(object sender, System.EventArgs e) {
			for ( int i=0; i<m_controls.Length; i++ ) {
				if ( m_controls[i].CommandButton == sender ) {
					ExecuteEvent(WM_COMMAND, m_controls[i].nCtrlID, 1);
					break;
				}
			}		
		}


		/// <summary>
		/// Maps the clicked List back to its descriptor and passes the item's index to
		/// SelectListboxItem.
		/// </summary>
		private void ListX_ItemCommand(object sender, System.Web.UI.MobileControls.ListCommandEventArgs e){
			for ( int i=0; i<m_controls.Length; i++ ) {
				if ( m_controls[i].list == sender) {
					SelectListboxItem(i, e.ListItem.Index);
					break;
				}
			}		
		}
	}
}

using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Mobile
{
	/// <summary>
	/// Summary description for Link.
	/// </summary>
	public class Link : System.Web.UI.Page
	{
		#region Web Form Designer generated code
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

		private void CheckLinkClick()
		{
			string strCtrlID = Request.QueryString["LID"];
			if (strCtrlID != null)
			{
				strCtrlID = Server.HtmlEncode(strCtrlID);	
				Global.m_global.SetCtrlID(Int32.Parse(strCtrlID));
				Server.Transfer("go.aspx");
			}	
		}

		private void Page_Load(object sender, System.EventArgs e)
		{
			// hantera kollalänk (som anropas med = sid.aspx?LID=1234)
			CheckLinkClick();
		}

	}
}

using System;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.UI.MobileControls;

namespace Mobile
{
	/// <summary>
	/// Summary description for SysErr.
	/// </summary>
	public class SysErr : System.Web.UI.MobileControls.MobilePage
	{
		protected System.Web.UI.MobileControls.Link Link1;
		protected System.Web.UI.MobileControls.Label Label2;
		protected System.Web.UI.MobileControls.Image Image1;
		protected System.Web.UI.MobileControls.TextView TextView1;
		protected System.Web.UI.MobileControls.Form Form1;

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

		private void Page_Load(object sender, System.EventArgs e)
		{
			if (Session["ERRORMSG"] != null)
				TextView1.Text = "<BR> Systemfel "+Session["ERRORMSG"].ToString() + " har uppstått på servern <BR>";
			else
				TextView1.Text = "Okänt serverfel";
			string sServerName = Request.ServerVariables["SERVER_NAME"];
			string sURL = Request.ServerVariables["URL"];
			Link1.NavigateUrl = "http://"+sServerName+sURL;

		}
	}
}

using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI.MobileControls;

namespace Mobile
{
	/// <summary>
	/// Summary description for start.
	/// </summary>
	public class start : System.Web.UI.MobileControls.MobilePage
	{
		protected System.Web.UI.MobileControls.Form Form1;

		/// <summary>
		/// Hämta ev login och passwd från QueryString.
		/// </summary>
		private void CheckQueryStringID()
		{
			string sLogin = Request.QueryString["login"];
			string sPasswd = Request.QueryString["passwd"];
			if (sLogin != null)
			{
				sLogin = Server.HtmlEncode(sLogin);
				Session["LOGINID"] = sLogin;
			}
			if (sPasswd != null)
			{
				sPasswd	= Server.HtmlEncode(sPasswd);
				Session["PASSWD"] = sPasswd;
			}
		}

		private void Page_Load(object sender, System.EventArgs e)
		{
			CheckQueryStringID();    // Kolla sträng.

			/*************************************************************
			*     Kolla om enheten garanterat är en mobil enhet
			*
			*  Exakt hur detta kollas avgöras av browser capabilities,
			*  använd pCParams.IsMobileDevice eller motsvarade
			*************************************************************/

			System.Web.Mobile.MobileCapabilities pCParams = (System.Web.Mobile.MobileCapabilities)Request.Browser;
			if (!pCParams.IsMobileDevice
				&& pCParams.ScreenCharactersWidth > 60
				&& pCParams.ScreenCharactersHeight > 20)
				Server.Transfer("mobile.htm");
			else
				Server.Transfer("go.aspx");  // Starta gården!
		}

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


	}
}

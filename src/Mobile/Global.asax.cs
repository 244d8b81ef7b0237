/*
 * Gives each session its own CGlobal under the "GLOBAL" key, sends unhandled errors to AppErr.aspx
 * after logging them, and on session end removes temp files and, if the session holds a "TCP"
 * port, tells the server at "INET" to disconnect. The "TCP" and "INET" entries are read here but
 * written elsewhere.
 */
namespace Mobile
{
	using System;
	using System.Web;
	using System.Web.SessionState;

	/// <summary>
	/// Summary description for Global.
	/// </summary>
	public class Global : System.Web.HttpApplication
	{
		/// <summary>
		/// Reads the current request's session, so it needs HttpContext.Current and a session. It
		/// yields null until Session_Start has run.
		/// </summary>
		public static CGlobal m_global { get { return (CGlobal) HttpContext.Current.Session["GLOBAL"]; } }

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Global()
		{
			InitializeComponent();
		}	

		protected void Application_Start(Object sender, EventArgs e)
		{

		}

		protected void Session_Start(Object sender, EventArgs e)
		{
			Session["GLOBAL"] = new CGlobal();
		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_Error(Object sender, EventArgs e)
		{
			/********************
			* Fånga upp oväntade fejl 
			********************/
			Exception exc = Server.GetLastError( ).GetBaseException();
			TerminalPage.ErrorString(exc.Message);
			TerminalPage.ErrorString(exc.Source);
			TerminalPage.ErrorString(exc.StackTrace);
			// ClearError comes before Transfer so that ASP.NET treats the error as handled and
			// shows AppErr.aspx instead of its own error page.
			Server.ClearError();
			Server.Transfer("AppErr.aspx");
		}

		protected void Session_End(Object sender, EventArgs e)
		{
			TerminalPage.EraseTempFiles();
			// When "TCP" is set, "INET" must be set too. "TCP" must parse as an integer, or
			// Int32.Parse throws.
			if (Session["TCP"] != null)
			{
				Wts.Connect.Connect cConnect = new Wts.Connect.Connect();
				string sTcp = Session["TCP"].ToString();
				string sInet = Session["INET"].ToString();
				// Logga tiden för disconnect.
				TerminalPage.LogString(string.Format("Disconnect Session ID: {0} adress: {1}:{2}", Session.SessionID, sInet, sTcp));
				// Attach only sets the target. The quit packet goes out on a fresh TCP connection
				// inside DisConnect.
				cConnect.Attach(sInet, Int32.Parse(sTcp));
				cConnect.DisConnect();
			}
		}

		protected void Application_End(Object sender, EventArgs e)
		{
   
		}
			
		#region Web Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Mobile.Tests
{
	/// <summary>
	/// Programserverns ersättning och webbvärden (host/start.sh: nginx + mono-fastcgi-server4) på en egen
	/// loopback-adress, med en kopia av src/Mobile och en settings.ini som pekar på ersättningen.
	/// </summary>
	public class Host : IDisposable
	{
		/// <summary>
		/// Five levels up from the test binary's folder; src/Mobile, host/start.sh and
		/// stubs/AppServer/bin are all found from here.
		/// </summary>
		public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "mobiltest-" + Guid.NewGuid().ToString("N"));
		public readonly string Web, LogDir, AppLog, Registry, Addr;
		public readonly int AppPort = FreePort();
		Process m_app, m_host;

		public Host()
		{
			Web = Path.Combine(Dir, "web");
			LogDir = Path.Combine(Dir, "log");
			AppLog = Path.Combine(Dir, "app.log");
			Registry = Path.Combine(Dir, "registry");
			Addr = "127.0.0." + new Random().Next(2, 250);
			Copy(Path.Combine(Root, "src/Mobile"), Web);
			Directory.CreateDirectory(LogDir);
			File.WriteAllText(Path.Combine(Web, "settings.ini"), String.Format("inetaddr=127.0.0.1\nport={0}\nstartdlg=wlogin.d\nargs=test\nlogdir={1}\n", AppPort, LogDir));
			StartAppServer();
			m_host = Run("bash", Path.Combine(Root, "host/start.sh"), "NO_APP", "1", "HTTP_ADDR", Addr, "WEB_DIR", Web, "MONO_REGISTRY_PATH", Registry);
			// Up to 120 tries 500 ms apart, about a minute; if the site never answers, the
			// constructor still returns and the first request fails.
			for (int i = 0; i < 120 && !Ready(); i++)
				Thread.Sleep(500);
		}

		/// <summary>
		/// Port 0 lets the system pick a free port, and the listener is stopped again so
		/// AppServer.exe can bind it.
		/// </summary>
		static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int n = ((IPEndPoint) l.LocalEndpoint).Port;
			l.Stop();
			return n;
		}

		/// <summary>
		/// Directories come first so each File.Copy has its target folder. Paths are mapped by
		/// replacing sFrom with sTo, and sTo is created separately for a source without subfolders.
		/// </summary>
		static void Copy(string sFrom, string sTo)
		{
			foreach (string d in Directory.GetDirectories(sFrom, "*", SearchOption.AllDirectories))
				Directory.CreateDirectory(d.Replace(sFrom, sTo));
			Directory.CreateDirectory(sTo);
			foreach (string f in Directory.GetFiles(sFrom, "*", SearchOption.AllDirectories))
				File.Copy(f, f.Replace(sFrom, sTo));
		}

		/// <summary>
		/// env holds alternating name and value pairs; UseShellExecute must be false for
		/// EnvironmentVariables to apply.
		/// </summary>
		static Process Run(string sFile, string sArgs, params string[] env)
		{
			ProcessStartInfo psi = new ProcessStartInfo(sFile, sArgs) { UseShellExecute = false };
			for (int i = 0; i < env.Length; i += 2)
				psi.EnvironmentVariables[env[i]] = env[i + 1];
			return Process.Start(psi);
		}

		bool Ready()
		{
			try
			{
				using (HttpClient c = new HttpClient())
					return c.GetAsync("http://" + Addr + "/mobile.htm").Result.StatusCode == HttpStatusCode.OK;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// AppServer.exe logs "portserver &lt;port&gt;" once it listens, and the log is only
		/// appended to. So a restart after StopAppServer shows as one more match; the wait is at
		/// most 100 × 100 ms.
		/// </summary>
		public void StartAppServer()
		{
			int nStarts = Starts();
			m_app = Run("mono", String.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Root, "stubs/AppServer/bin/AppServer.exe"), AppPort, AppLog));
			for (int i = 0; i < 100 && Starts() == nStarts; i++)
				Thread.Sleep(100);
		}

		int Starts()
		{
			return File.Exists(AppLog) ? Regex.Matches(ReadAppLog(), "portserver " + AppPort).Count : 0;
		}

		public void StopAppServer()
		{
			m_app.Kill();
			m_app.WaitForExit();
		}

		public string ReadAppLog()
		{
			return File.ReadAllText(AppLog);
		}

		public string ReadLog(string sFile)
		{
			return File.ReadAllText(Path.Combine(LogDir, sFile));
		}

		/// <summary>
		/// The app server stops before the host script gets SIGTERM, and the folder is deleted only
		/// after both processes have exited.
		/// </summary>
		public void Dispose()
		{
			StopAppServer();
			Process.Start("kill", "-TERM " + m_host.Id).WaitForExit();
			m_host.WaitForExit();
			Directory.Delete(Dir, true);
		}
	}

	/// <summary>
	/// Test classes marked Collection("Host") share a single Host, created before the first of them
	/// and disposed after the last.
	/// </summary>
	[CollectionDefinition("Host")]
	public class HostCollection : ICollectionFixture<Host>
	{
	}

	/// <summary>En webbläsare: kakor, sidans formulär och postback som en webbläsare skickar dem.</summary>
	public class Browser
	{
		public const string PHONE = "Mozilla/5.0 (Linux; Android 10; SM-G960F) AppleWebKit/537.36 Mobile Safari/537.36";
		public const string DESKTOP = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";
		readonly HttpClient m_http;
		readonly string m_sBase;
		public readonly CookieContainer Cookies = new CookieContainer();
		public string Page = "";
		public HttpStatusCode Status;

		public Browser(Host host, string sUserAgent = PHONE)
		{
			m_sBase = "http://" + host.Addr + "/";
			m_http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies });
			m_http.DefaultRequestHeaders.Add("User-Agent", sUserAgent);
		}

		/// <summary>
		/// Page keeps the HTML-decoded body, so the regular expressions below see decoded values
		/// such as __doPostBack('x','').
		/// </summary>
		string Read(HttpResponseMessage r)
		{
			Status = r.StatusCode;
			return Page = WebUtility.HtmlDecode(r.Content.ReadAsStringAsync().Result);
		}

		public string Get(string sUrl)
		{
			return Read(m_http.GetAsync(m_sBase + sUrl).Result);
		}

		/// <summary>Namnet på det element vars tagg innehåller sPattern, t.ex. value="Skicka".</summary>
		public string Name(string sPattern)
		{
			// The lookahead requires sPattern inside the same tag, and sPattern is used as an
			// unescaped regex. Example: value="Skicka" matches <input type="submit" name="ctl03"
			// value="Skicka"/> and gives ctl03.
			Match m = Regex.Match(Page, "<(?=[^<>]*" + sPattern + ")[^<>]*name=\"(\\w+)\"");
			Assert.True(m.Success, sPattern);
			return m.Groups[1].Value;
		}

		/// <summary>Skicka formuläret med fältens värden; fields ändrar (namn, värde), null tar bort värdet.</summary>
		public string Post(params string[] fields)
		{
			// Collects what a browser would submit, keyed by name: text, password and hidden
			// inputs, checked check boxes, textarea contents and each select's selected option.
			Dictionary<string, string> d = new Dictionary<string, string>();
			foreach (Match m in Regex.Matches(Page, "<input type=\"(?:text|password|hidden)\" name=\"(\\w+)\"[^>]*value=\"([^\"]*)\""))
				d[m.Groups[1].Value] = m.Groups[2].Value;
			foreach (Match m in Regex.Matches(Page, "<input type=\"checkbox\" name=\"(\\w+)\" value=\"(\\d+)\" checked"))
				d[m.Groups[1].Value] = m.Groups[2].Value;
			foreach (Match m in Regex.Matches(Page, "<textarea name=\"(\\w+)\"[^>]*>([^<]*)<"))
				d[m.Groups[1].Value] = m.Groups[2].Value;
			foreach (Match m in Regex.Matches(Page, "<select name=\"(\\w+)\">.*?<option value=\"(\\d+)\" selected", RegexOptions.Singleline))
				d[m.Groups[1].Value] = m.Groups[2].Value;
			for (int i = 0; i < fields.Length; i += 2)
				d[fields[i]] = fields[i + 1];
			List<KeyValuePair<string, string>> form = new List<KeyValuePair<string, string>>();
			foreach (KeyValuePair<string, string> kv in d)
				if (kv.Value != null)
					form.Add(kv);
			string sAction = Regex.Match(Page, "<form method=\"post\" action=\"/?([^\"]*)\"").Groups[1].Value;
			return Read(m_http.PostAsync(m_sBase + sAction, new FormUrlEncodedContent(form)).Result);
		}

		/// <summary>Klicka på en knapp (efter texten) eller på en länk som gör __doPostBack.</summary>
		public string Click(string sText, params string[] fields)
		{
			// A match is a postback link such as href="javascript:__doPostBack('ctl04','2')">Rad<,
			// which gives target ctl04 and argument 2, posted as ASP.NET's script would. Otherwise
			// sText is taken as a submit button's value and posted under that button's name.
			Match m = Regex.Match(Page, "__doPostBack\\('(\\w+)','(\\w*)'\\)\">" + Regex.Escape(sText) + "<");
			List<string> f = new List<string>(fields);
			if (m.Success)
				f.AddRange(new string[] { "__EVENTTARGET", m.Groups[1].Value, "__EVENTARGUMENT", m.Groups[2].Value });
			else
				f.AddRange(new string[] { Name("value=\"" + sText + "\""), sText });
			return Post(f.ToArray());
		}
	}
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Mobile.Tests
{
	/// <summary>Jobben genom de riktiga sidorna i den riktiga värden, mot programserverns ersättning.</summary>
	[Collection("Host")]
	public class PageTests
	{
		readonly Host m_host;

		public PageTests(Host host)
		{
			m_host = host;
		}

		/// <summary>
		/// Logs in with a phone browser and checks the greeting that shows the login, the password,
		/// the start argument and the back count 0, so each test that uses it starts on the start
		/// dialog.
		/// </summary>
		Browser Login()
		{
			Browser b = new Browser(m_host);
			b.Get("start.aspx?login=anna&passwd=x");
			Assert.Contains("Inloggad: 'anna' 'x' 'test' (tillbaka 0)", b.Page);
			return b;
		}

		[Fact]
		public void StartSendsPhoneToTerminalAndDesktopToMobileHtm()
		{
			// A phone browser is sent on to the terminal page, while a desktop browser gets a page
			// that links to go.aspx and shows no logged-in text.
			Assert.Contains("Inloggad: 'anna'", new Browser(m_host).Get("start.aspx?login=anna&passwd=x"));
			string sDesktop = new Browser(m_host, Browser.DESKTOP).Get("start.aspx?login=anna&passwd=x");
			Assert.Contains("<a href=\"go.aspx\">", sDesktop);
			Assert.DoesNotContain("Inloggad", sDesktop);
		}

		[Fact]
		public void NoServerShowsConnectionErrorInRedAndLogsSessionAndDevice()
		{
			// With no application server listening, every request must end on the red connection
			// error, not an exception page.
			m_host.StopAppServer();
			try
			{
				Browser b = new Browser(m_host);
				b.Get("go.aspx");
				Assert.Contains("<span style=\"color:#ff0000;\">Kunde inte ansluta till '127.0.0.1:" + m_host.AppPort + "'.", b.Page);
				string[] pages = new string[20];
				// Twenty requests at once check that the connection error path holds up under
				// concurrent sessions.
				Parallel.For(0, pages.Length, i => pages[i] = new Browser(m_host).Get("go.aspx"));
				Assert.All(pages, s => Assert.Contains("Kunde inte ansluta till", s));
				// A listener on the application port accepts one connection, reads up to 10 bytes
				// and answers with three bytes that are not a valid reply, so the page must report
				// a read error instead of a connect error.
				TcpListener l = new TcpListener(IPAddress.Loopback, m_host.AppPort);
				l.Start();
				Task t = Task.Run(() => {
					using (TcpClient c = l.AcceptTcpClient())
					{
						c.GetStream().Read(new byte[10], 0, 10);
						c.GetStream().Write(Encoding.ASCII.GetBytes("nej"), 0, 3);
					}
				});
				Assert.Contains("<span style=\"color:#ff0000;\">Kunde läsas data från '127.0.0.1:" + m_host.AppPort + "'.", b.Get("go.aspx"));
				// Waiting for the task makes sure the fake server is done before its listener is
				// stopped.
				t.Wait();
				l.Stop();
			}
			finally
			{
				m_host.StartAppServer();
			}
			// The log is read after the restart. It must hold the server address, the device info
			// and the phone user agent for the failed sessions.
			string sLog = m_host.ReadLog("mobile.txt");
			Assert.Contains("adress: 127.0.0.1:" + m_host.AppPort, sLog);
			Assert.Contains("Device info: Mobil:Nej Unknown Unknown 12x6", sLog);
			Assert.Contains("HTTP_USER_AGENT:" + Browser.PHONE, sLog);
		}

		[Fact]
		public void UnexpectedErrorShowsAppErrAndLogsException()
		{
			Browser b = new Browser(m_host);
			b.Get("go.aspx");
			// A LID that is not a number makes Link.CheckLinkClick fail; the page still answers
			// 200 with the general error text and a link back to Link.aspx.
			b.Get("Link.aspx?LID=abc");
			Assert.Equal(HttpStatusCode.OK, b.Status);
			Assert.Contains("Ett oväntat fel har uppstått.", b.Page);
			Assert.Contains("<a href=\"http://" + m_host.Addr + "/Link.aspx\">Tillbaka</a>", b.Page);
			Assert.Contains("Mobile.Link.CheckLinkClick", m_host.ReadLog("mobileerr.txt"));
		}

		[Fact]
		public void BootRendersEveryControlType()
		{
			string p = Login().Page;
			// Decodes the base64 view state of the start page and checks that the password value
			// 'x' is not stored in it.
			string sState = Regex.Match(p, "id=\"__VIEWSTATE\" value=\"([^\"]+)\"").Groups[1].Value;
			Assert.DoesNotContain("'x'", Encoding.UTF8.GetString(Convert.FromBase64String(sState)));
			// The boot line in the application log carries flags 74, the phone user agent with its
			// 12x6 size and the client address.
			Assert.Contains("boot flaggor=74 enhet=" + Browser.PHONE + "; 12x6 adress=127.0.0.1", m_host.ReadAppLog());
			Assert.Contains("<span style=\"font-weight:bold;font-family:Arial;font-size:large;color:#0000a0;\">Välkommen</span><br/>", p);
			Assert.Contains("<span style=\"font-style:italic;font-family:Courier New;font-size:small;color:#c80000;background-color:#ffffc8;\">Inloggad", p);
			Assert.Contains("<div style=\"text-align:right\"><span style=\"font-family:Verdana;font-size:medium;\">Högerställd</span></div>", p);
			Assert.Contains("<div style=\"text-align:center\">", p);
			Assert.Contains(">Utan radbrytning,</span><span", p);
			Assert.Contains(">Rad ett<BR>Rad två<", p);
			Assert.Contains(">Första raden<br/>Andra raden<", p);
			Assert.Contains("<a href=\"mobile.htm\">Hjälp</a>", p);
			Assert.Contains("','')\">Klickbar text</a>", p);
			Assert.Contains("<a href=\"tel:08-1234567\">08-123 45 67</a>", p);
			// The call text must not appear; only the tel: link with the formatted number is
			// shown.
			Assert.DoesNotContain("ring mig", p);
			Assert.Contains("<img src=\"http://" + m_host.Addr + "/bilder/logo.png\" alt=\"Logotyp\"/>", p);
			Assert.Contains("<input type=\"password\"", p);
			Assert.Contains("inputmode=\"numeric\" pattern=\"[0-9]*\" maxlength=\"6\" size=\"10\"", p);
			Assert.Contains("rows=\"4\" cols=\"80\">Anteckning</textarea>", p);
			Assert.Contains("<option value=\"1\" selected=\"selected\">Göteborg</option>", p);
			Assert.Contains("value=\"0\" checked=\"checked\"/>Kom ihåg mig", p);
			Assert.Contains("','2')\">Rad tre</a>", p);
			Assert.Contains("value=\"Skicka\"/>", p);
			Assert.Contains("value=\"1\"><img src=\"bilder/logo.png\" alt=\"OK\"/></button>", p);
		}

		[Fact]
		public void ButtonSendsIdChangedTextsAndStates()
		{
			Browser b = Login();
			// Fields are found by a fragment of their markup. Passing null for the checkbox leaves
			// it unchecked in the post.
			string sCheck = b.Name("checkbox");
			b.Click("Skicka", b.Name("size=\"20\" value"), "bertil", b.Name("password"), "hemlig",
				b.Name("inputmode"), "42", b.Name("textarea"), "", b.Name("select"), "2", sCheck, null);
			// Event 50 lists each sent value: text 10000, password 31, number 32, the emptied text
			// area 33, the select 40=2 and the unchecked box 41=0.
			Assert.Contains("Händelse 50/0: 10000='bertil' 31='hemlig' 32='42' 33='' 40=2 41=0<", b.Page);
			// Sending "0" for the checkbox checks it, so 41 turns to 1.
			b.Click("Skicka", sCheck, "0");
			Assert.Contains(" 40=2 41=1<", b.Page);
		}

		[Fact]
		public void ClickableLabelAndImageButtonActAsButtons()
		{
			Browser b = Login();
			// The clickable label sends event 9 and the image button, posted with value 1, sends
			// event 51, both with the same control states.
			b.Click("Klickbar text");
			Assert.Contains("Händelse 9/0: 40=1 41=1<", b.Page);
			b.Post(b.Name("value=\"1\"><img"), "1");
			Assert.Contains("Händelse 51/0: 40=1 41=1<", b.Page);
		}

		[Fact]
		public void HideHidesControlAndItsChildren()
		{
			Browser b = Login();
			Assert.Contains(">I gruppen<", b.Page);
			// Hiding the group removes the group and its child text but leaves controls outside
			// it.
			b.Click("Dölj gruppen");
			Assert.DoesNotContain(">Grupp<", b.Page);
			Assert.DoesNotContain(">I gruppen<", b.Page);
			Assert.Contains(">Välkommen<", b.Page);
			// A fresh login is needed because the group is already hidden on the old page; hiding
			// the subgroup removes only the innermost text.
			b = Login();
			b.Click("Dölj undergruppen");
			Assert.DoesNotContain(">Längst in<", b.Page);
			Assert.Contains(">Grupp<", b.Page);
		}

		[Fact]
		public void NextDialogAndStandaloneBackParameter()
		{
			Browser b = Login();
			// The menu dialog gets the same login arguments and back count 0. After going back to
			// start, the info dialog shows back count 1, and the log shows info.d loaded with
			// flags 4096.
			b.Click("Meny");
			Assert.Contains("Meny för 'anna' 'x' 'test' (tillbaka 0)", b.Page);
			b.Click("Till start");
			b.Click("Info");
			Assert.Contains("Info för 'anna' 'x' 'test' (tillbaka 1)", b.Page);
			Assert.Contains("load info.d dialog=", m_host.ReadAppLog());
			Assert.Contains("flaggor=4096", m_host.ReadAppLog());
		}

		[Fact]
		public void CloseKeepsThePage()
		{
			Browser b = Login();
			// Closing leaves the same page in place with status 200 and logs the close action.
			b.Click("Stäng");
			Assert.Equal(HttpStatusCode.OK, b.Status);
			Assert.Contains(">Inget skickat<", b.Page);
			Assert.Contains("åtgärd close", m_host.ReadAppLog());
		}

		[Fact]
		public void ServerErrorAndBrokenConnectionShowSysErr()
		{
			Browser b = Login();
			// An error reported by the application server is shown in the system error text;
			// opening SysErr.aspx directly gives the unknown server error text.
			b.Click("Fel");
			Assert.Contains("Systemfel Kunden finns inte har uppstått på servern", b.Page);
			Assert.Contains("Okänt serverfel", new Browser(m_host).Get("SysErr.aspx"));
			b = Login();
			// A connection reset by the server shows the socket error message inside the same
			// system error text.
			b.Click("Bryt");
			Assert.Contains("Systemfel Unable to read data from the transport connection: Connection reset by peer. har uppstått", b.Page);
		}

		[Fact]
		public void StoppedServerShowsConnectionErrorOnNextClick()
		{
			Browser b = Login();
			// The server is stopped after login, so the failure shows on the next click; it is
			// restarted before the asserts so a failed assert cannot leave it down.
			m_host.StopAppServer();
			try
			{
				b.Click("Skicka");
			}
			finally
			{
				m_host.StartAppServer();
			}
			Assert.Contains("<span style=\"color:#ff0000;\">Kunde inte ansluta till '127.0.0.1:", b.Page);
		}

		/// <summary>
		/// Returns the last boot entry cut to 15 characters, which holds "boot flaggor=" and a
		/// two-digit flag value, for example "boot flaggor=90".
		/// </summary>
		string LastBoot()
		{
			string sLog = m_host.ReadAppLog();
			return sLog.Substring(sLog.LastIndexOf("boot "), 15);
		}

		[Fact]
		public void LargeScreenBootsWithFlag16()
		{
			// A phone asking for a large screen boots with 90, a desktop asking for small boots
			// with 74, and a desktop with no parameter boots with 90; the 16 between them is the
			// large screen flag, and the query parameter overrides the device default.
			new Browser(m_host).Get("go.aspx?ScreenSize=large");
			Assert.Equal("boot flaggor=90", LastBoot());
			new Browser(m_host, Browser.DESKTOP).Get("go.aspx?ScreenSize=small");
			Assert.Equal("boot flaggor=74", LastBoot());
			new Browser(m_host, Browser.DESKTOP).Get("go.aspx");
			Assert.Equal("boot flaggor=90", LastBoot());
		}

		[Fact]
		public void WithoutSettingsIniTheRegistryKeyIsRead()
		{
			// Points Mono's registry emulation at the host's folder, then writes the address,
			// port, start dialog, arguments and log folder that the site reads when settings.ini
			// is missing.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", m_host.Registry);
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey("Software\\fenbezo\\dotnet\\mobile"))
			{
				k.SetValue("inetaddr", "127.0.0.1");
				k.SetValue("port", m_host.AppPort.ToString());
				k.SetValue("start", "meny.d");
				k.SetValue("args", "reg");
				k.SetValue("logdir", Path.Combine(m_host.LogDir, "reg"));
			}
			string sIni = Path.Combine(m_host.Web, "settings.ini");
			// settings.ini is moved aside so the registry is used, and moved back in finally so
			// later tests see it again.
			File.Move(sIni, sIni + ".bak");
			try
			{
				// The start dialog and the 'reg' argument come from the registry, so the login
				// lands on the menu.
				Assert.Contains("Meny för 'anna' 'x' 'reg'", new Browser(m_host).Get("start.aspx?login=anna&passwd=x"));
			}
			finally
			{
				File.Move(sIni + ".bak", sIni);
			}
			// The session log is written to the log folder taken from the registry.
			Assert.Contains("Session ID", File.ReadAllText(Path.Combine(m_host.LogDir, "reg/mobile.txt")));
		}

		[Fact]
		public void ListItemClickSelectsItAndSendsNotification2()
		{
			// Clicking a list row selects it (42=1) and sends event 42 with notification 2.
			Assert.Contains("Händelse 42/2: 40=1 41=1 42=1<", Login().Click("Rad två"));
		}

		[Fact]
		public void RememberedFieldIsKeptInACookieForTheNextSession()
		{
			// A remembered field is stored in the wlogin10000 cookie for about 30 days; a new
			// browser that carries the cookie gets the field filled in, and a value with an
			// ampersand comes back unchanged.
			Browser b = Login();
			b.Click("Skicka", b.Name("size=\"20\" value"), "bertil");
			Cookie c = b.Cookies.GetCookies(new Uri("http://" + m_host.Addr + "/"))["wlogin10000"];
			Assert.Equal("bertil", c.Value);
			Assert.InRange((c.Expires - DateTime.Now).TotalDays, 29, 31);
			Browser b2 = new Browser(m_host);
			b2.Cookies.Add(c);
			b2.Get("start.aspx");
			Assert.Contains("Händelse 50/0: 10000='bertil'", b2.Click("Skicka"));
			Browser b3 = new Browser(m_host);
			b3.Cookies.Add(new Cookie("wlogin10000", "a&b", "/", m_host.Addr));
			b3.Get("start.aspx");
			Assert.Contains("Händelse 50/0: 10000='a&b'", b3.Click("Skicka"));
		}

		[Fact]
		public void LinkPageAndClickableImageSendTheirCommands()
		{
			Browser b = Login();
			// Link.aspx with LID and go.aspx with bm both send their number as the event id.
			Assert.Contains("<a href=\"Link.aspx?LID=50\">Skicka via länk</a>", b.Page);
			Assert.Contains("<a href=\"/go.aspx?bm=21\"><img", b.Page);
			Assert.Contains("Händelse 50/0:", b.Get("Link.aspx?LID=50"));
			Assert.Contains("Händelse 21/0:", b.Get("go.aspx?bm=21"));
			// A link request from another browser must not change this browser's session, whose
			// next page still shows nothing sent.
			new Browser(m_host).Get("Link.aspx?LID=50");
			Assert.Contains(">Inget skickat<", b.Get("go.aspx"));
		}

		[Fact]
		public void FileFromServerIsWrittenInsideTheWebFolderOnly()
		{
			Browser b = Login();
			// A file from the server is written into the web folder and shown with result 0. A
			// name that climbs out with ..\ gets result -6, and no file appears outside.
			b.Click("Hämta fil");
			Assert.Contains("<img src=\"bild.svg\" alt=\"Fil från servern\"/>", b.Page);
			Assert.Contains(">Fil bild.svg: resultat 0<", b.Page);
			Assert.Contains("Dialog ", File.ReadAllText(Path.Combine(m_host.Web, "bild.svg")));
			b.Click("Hämta fil utanför");
			Assert.Contains(">Fil ..\\x.svg: resultat -6<", b.Page);
			Assert.False(File.Exists(Path.Combine(m_host.Dir, "x.svg")));
		}
	}
}

using System.IO;
using Wts.Connect;
using Xunit;

namespace Mobile.Tests
{
	/// <summary>
	/// Sessionens slut: Monos sessionslager anropar aldrig Session_End vid timeout, så testet
	/// kör det som Global.Session_End kör, genom projektets egna klasser och mot den körande ersättningen.
	/// </summary>
	[Collection("Host")]
	public class SessionEndTests
	{
		readonly Host m_host;

		public SessionEndTests(Host host)
		{
			m_host = host;
		}

		[Fact]
		public void SessionEndErasesTempFilesAndSendsQuit()
		{
			string a = Path.Combine(m_host.Dir, "a.txt"), b = Path.Combine(m_host.Dir, "b.txt");
			File.WriteAllText(a, "a");
			File.WriteAllText(b, "b");
			TerminalPage.AddTempFile(a);
			TerminalPage.AddTempFile(b);
			TerminalPage.AddTempFile(a);
			TerminalPage.EraseTempFiles();
			Assert.False(File.Exists(a));
			Assert.False(File.Exists(b));

			int nEnginePort = new WTSSConnect().Connect("127.0.0.1", m_host.AppPort);
			Connect c = new Connect();
			c.Attach("127.0.0.1", nEnginePort);
			Assert.True(c.DisConnect());
			Assert.EndsWith("quit\n", m_host.ReadAppLog());
		}
	}
}

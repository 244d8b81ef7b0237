namespace Mobile
{
	using System.Web;

	/// <summary>
	/// Global per session data och metoder.
	/// </summary>
	public class CGlobal
	{
		private int m_nCtrlID;

		public CGlobal()
		{
			m_nCtrlID = 0;
		}
		public int GetCtrlID()
		{
			return m_nCtrlID;
		}
		/// <summary>
		/// Unikt ID för varje kontroll på den aktuella sidan.
		/// ID:et sätts för varje kontroll som skapas i TerminalPage.
		/// </summary>
		/// <param name="nCtrlID">Unikt ID</param>
		public void SetCtrlID(int nCtrlID)
		{
			m_nCtrlID = nCtrlID;
		}
	}
}

// Ersättning (stand-in) för System.Web.UI.MobileControls och System.Web.Mobile.MobileCapabilities.
// Monos System.Web.Mobile är tom och inget paketregister har en implementation. Här finns bara de
// medlemmar som sidorna i src/Mobile anropar, byggda på Monos System.Web. Allt renderas som HTML.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using System.Text;
using System.Web.UI.HtmlControls;

namespace System.Web.Mobile
{
	/// <summary>Webbläsarens egenskaper; alla läses från Request.Browser.</summary>
	public class MobileCapabilities : HttpBrowserCapabilities
	{
	}
}

namespace System.Web.UI.MobileControls
{
	public enum Alignment { NotSet, Left, Center, Right }
	public enum BooleanOption { NotSet, False, True }
	public enum FontSize { NotSet, Normal, Small, Large }
	public enum CommandFormat { Button, Link }
	public enum ListSelectType { DropDown, ListBox, Radio, MultiSelectListBox, CheckBox }

	public class MobilePage : Page
	{
		private const int VIEWSTATE_HISTORY = 6;

		/// <summary>
		/// Vytillståndet sparas i sessionen, som mobilsidornas (för de senaste sidorna): klienten får bara
		/// sidans nummer. Monos SessionPageStatePersister är inte implementerad. Utan session (ett fel
		/// innan sessionen lästs visar AppErr.aspx) ligger det i sidan.
		/// </summary>
		protected override void SavePageStateToPersistenceMedium(object state)
		{
			if (Context.Session != null)
			{
				int nPage = Session["__VSPAGE"] == null ? 1 : (int) Session["__VSPAGE"] + 1;
				Session["__VSPAGE"] = nPage;
				Session["__VS" + nPage % VIEWSTATE_HISTORY] = new Pair(nPage, state);
				state = new Pair(nPage, null);
			}
			base.SavePageStateToPersistenceMedium(state);
		}

		protected override object LoadPageStateFromPersistenceMedium()
		{
			object state = base.LoadPageStateFromPersistenceMedium();
			if (Context.Session == null)
				return state;
			object nPage = ((Pair) state).First;
			Pair p = nPage == null ? null : Session["__VS" + (int) nPage % VIEWSTATE_HISTORY] as Pair;
			return p != null && p.First.Equals(nPage) ? p.Second : null;
		}

		/// <summary>Sidans sökväg från webbplatsens rot, även efter Server.Transfer.</summary>
		public string AbsoluteFilePath
		{
			get { return Request.CurrentExecutionFilePath; }
		}

		protected override void OnPreInit(EventArgs e)
		{
			// Sidorna gör (MobileCapabilities) Request.Browser: samma egenskaper i en MobileCapabilities.
			if (!(Request.Browser is System.Web.Mobile.MobileCapabilities))
			{
				System.Web.Mobile.MobileCapabilities mc = new System.Web.Mobile.MobileCapabilities();
				mc.Capabilities = Request.Browser.Capabilities;
				Request.Browser = mc;
			}
			base.OnPreInit(e);
		}
	}

	/// <summary>
	/// This is only an HtmlForm, while the library's mobile Form also has members such as Title and
	/// the Activate event, which this class lacks.
	/// </summary>
	public class Form : HtmlForm
	{
	}

	public class FontInfo
	{
		public BooleanOption Bold { get; set; } = BooleanOption.NotSet;
		public BooleanOption Italic { get; set; } = BooleanOption.NotSet;
		public string Name { get; set; } = "";
		public FontSize Size { get; set; } = FontSize.NotSet;
	}

	public abstract class MobileControl : Control
	{
		public Alignment Alignment { get; set; } = Alignment.NotSet;
		public bool BreakAfter { get; set; } = true;
		public FontInfo Font { get; set; } = new FontInfo();
		public Color ForeColor { get; set; } = Color.Empty;
		public Color BackColor { get; set; } = Color.Empty;

		protected static string Enc(string s)
		{
			return HttpUtility.HtmlEncode(s);
		}

		private static string CssColor(Color c)
		{
			return String.Format("#{0:x2}{1:x2}{2:x2}", c.R, c.G, c.B);
		}

		private string Style()
		{
			StringBuilder sb = new StringBuilder();
			if (Font.Bold == BooleanOption.True) sb.Append("font-weight:bold;");
			if (Font.Italic == BooleanOption.True) sb.Append("font-style:italic;");
			if (Font.Name.Length > 0) sb.Append("font-family:" + Font.Name + ";");
			if (Font.Size != FontSize.NotSet)
				sb.Append("font-size:" + (Font.Size == FontSize.Normal ? "medium" : Font.Size.ToString().ToLower()) + ";");
			if (!ForeColor.IsEmpty) sb.Append("color:" + CssColor(ForeColor) + ";");
			if (!BackColor.IsEmpty) sb.Append("background-color:" + CssColor(BackColor) + ";");
			return sb.Length > 0 ? " style=\"" + sb + "\"" : "";
		}

		protected abstract void RenderContent(HtmlTextWriter w);

		protected override void Render(HtmlTextWriter w)
		{
			if (Alignment != Alignment.NotSet)
				w.Write("<div style=\"text-align:" + Alignment.ToString().ToLower() + "\">");
			w.Write("<span" + Style() + ">");
			RenderContent(w);
			w.Write("</span>");
			if (Alignment != Alignment.NotSet)
				w.Write("</div>");
			else if (BreakAfter)
				w.Write("<br/>");
		}
	}

	public abstract class TextControl : MobileControl
	{
		public string Text { get; set; } = "";
	}

	public class Label : TextControl
	{
		protected override void RenderContent(HtmlTextWriter w)
		{
			w.Write(Enc(Text));
		}
	}

	/// <summary>Text med egen formatering (HTML); CR LF blir radbrytning.</summary>
	public class TextView : TextControl
	{
		protected override void RenderContent(HtmlTextWriter w)
		{
			w.Write(Text.Replace("\r\n", "<br/>"));
		}
	}

	public class Link : TextControl
	{
		public string NavigateUrl { get; set; } = "";

		protected override void RenderContent(HtmlTextWriter w)
		{
			w.Write("<a href=\"" + Enc(NavigateUrl) + "\">" + Enc(Text.Length > 0 ? Text : NavigateUrl) + "</a>");
		}
	}

	public class PhoneCall : TextControl
	{
		public string PhoneNumber { get; set; } = "";

		protected override void RenderContent(HtmlTextWriter w)
		{
			w.Write("<a href=\"tel:" + Enc(PhoneNumber.Replace(" ", "")) + "\">" + Enc(Text.Length > 0 ? Text : PhoneNumber) + "</a>");
		}
	}

	public class Image : MobileControl
	{
		public string ImageUrl { get; set; } = "";
		public string AlternateText { get; set; } = "";
		public string NavigateUrl { get; set; } = "";

		protected override void RenderContent(HtmlTextWriter w)
		{
			string s = ImageUrl.Length > 0 ? "<img src=\"" + Enc(ImageUrl) + "\" alt=\"" + Enc(AlternateText) + "\"/>" : Enc(AlternateText);
			if (NavigateUrl.Length > 0)
				s = "<a href=\"" + Enc(NavigateUrl) + "\">" + s + "</a>";
			w.Write(s);
		}
	}

	/// <summary>Knapp, länk eller bildknapp som ger Click vid postback.</summary>
	public class Command : TextControl, IPostBackEventHandler
	{
		public CommandFormat Format { get; set; } = CommandFormat.Button;
		public string ImageUrl { get; set; } = "";
		public event EventHandler Click;

		public void RaisePostBackEvent(string eventArgument)
		{
			if (Click != null)
				Click(this, EventArgs.Empty);
		}

		protected override void RenderContent(HtmlTextWriter w)
		{
			if (Format == CommandFormat.Link)
				w.Write("<a href=\"" + Enc(Page.ClientScript.GetPostBackClientHyperlink(this, "")) + "\">" + Enc(Text) + "</a>");
			else if (ImageUrl.Length > 0)
				w.Write("<button type=\"submit\" name=\"" + UniqueID + "\" value=\"1\"><img src=\"" + Enc(ImageUrl) + "\" alt=\"" + Enc(Text) + "\"/></button>");
			else
				w.Write("<input type=\"submit\" name=\"" + UniqueID + "\" value=\"" + Enc(Text) + "\"/>");
		}
	}

	/// <summary>Inmatningsfält; Size över 10000 ger ett fält med flera rader och (Size - 10000) kolumner.</summary>
	public class TextBox : TextControl, IPostBackDataHandler
	{
		public int Size { get; set; } = 0;
		public bool Password { get; set; } = false;
		public bool Numeric { get; set; } = false;
		public int MaxLength { get; set; } = 0;

		public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			Text = postCollection[postDataKey];
			return false;
		}

		/// <summary>
		/// LoadPostData always returns false and this body is empty, so no change event ever fires,
		/// while the library's TextBox reports a changed text and raises TextChanged.
		/// </summary>
		public void RaisePostDataChangedEvent()
		{
		}

		protected override void RenderContent(HtmlTextWriter w)
		{
			string sAttr = " name=\"" + UniqueID + "\""
				+ (Numeric ? " inputmode=\"numeric\" pattern=\"[0-9]*\"" : "")
				+ (MaxLength > 0 ? " maxlength=\"" + MaxLength + "\"" : "");
			if (Size > 10000)
				w.Write("<textarea" + sAttr + " rows=\"4\" cols=\"" + (Size - 10000) + "\">" + Enc(Text) + "</textarea>");
			else
				w.Write("<input type=\"" + (Password ? "password" : "text") + "\"" + sAttr
					+ (Size > 0 ? " size=\"" + Size + "\"" : "") + " value=\"" + Enc(Text) + "\"/>");
		}
	}

	public class MobileListItem
	{
		public string Text { get; set; } = "";
		public bool Selected { get; set; } = false;
		public int Index { get; set; }
	}

	public class MobileListItemCollection
	{
		private ArrayList m_items = new ArrayList();

		public MobileListItem this[int index]
		{
			get { return (MobileListItem) m_items[index]; }
		}

		public int Count
		{
			get { return m_items.Count; }
		}

		public void Add(string text)
		{
			MobileListItem item = new MobileListItem();
			item.Text = text;
			item.Index = m_items.Count;
			m_items.Add(item);
		}

		public void Clear()
		{
			m_items.Clear();
		}
	}

	/// <summary>Rullgardinslista eller kryssrutor; valen läses från postback.</summary>
	public class SelectionList : MobileControl, IPostBackDataHandler
	{
		public int Rows { get; set; } = 4;
		public ListSelectType SelectType { get; set; } = ListSelectType.DropDown;
		public MobileListItemCollection Items { get; set; } = new MobileListItemCollection();

		public int SelectedIndex
		{
			get
			{
				for (int i = 0; i < Items.Count; i++)
					if (Items[i].Selected)
						return i;
				return -1;
			}
			set
			{
				for (int i = 0; i < Items.Count; i++)
					Items[i].Selected = (i == value);
			}
		}

		public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			string[] values = postCollection.GetValues(postDataKey);
			for (int i = 0; i < Items.Count; i++)
				Items[i].Selected = values != null && Array.IndexOf(values, i.ToString()) >= 0;
			return false;
		}

		/// <summary>
		/// Nothing is raised here either, while the library's SelectionList raises
		/// SelectedIndexChanged when the posted selection differs.
		/// </summary>
		public void RaisePostDataChangedEvent()
		{
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Omarkerade kryssrutor skickas inte: sidan ska ändå fråga efter värdet vid nästa postback.
			Page.RegisterRequiresPostBack(this);
			base.OnPreRender(e);
		}

		protected override void RenderContent(HtmlTextWriter w)
		{
			if (SelectType == ListSelectType.CheckBox)
			{
				for (int i = 0; i < Items.Count; i++)
					w.Write("<input type=\"checkbox\" name=\"" + UniqueID + "\" value=\"" + i + "\"" + (Items[i].Selected ? " checked=\"checked\"" : "") + "/>" + Enc(Items[i].Text));
				return;
			}
			// Every SelectType except CheckBox becomes one single-choice drop-down, and Rows is
			// unused. The library renders Radio as radio buttons, and ListBox and
			// MultiSelectListBox as list boxes.
			w.Write("<select name=\"" + UniqueID + "\">");
			for (int i = 0; i < Items.Count; i++)
				w.Write("<option value=\"" + i + "\"" + (Items[i].Selected ? " selected=\"selected\"" : "") + ">" + Enc(Items[i].Text) + "</option>");
			w.Write("</select>");
		}
	}

	public class ListCommandEventArgs : EventArgs
	{
		public MobileListItem ListItem { get; set; }
	}

	public delegate void ListCommandEventHandler(object sender, ListCommandEventArgs e);

	/// <summary>Lista där varje rad är en länk som ger ItemCommand vid postback.</summary>
	public class List : MobileControl, IPostBackEventHandler
	{
		public MobileListItemCollection Items { get; set; } = new MobileListItemCollection();
		public event ListCommandEventHandler ItemCommand;

		public void RaisePostBackEvent(string eventArgument)
		{
			ListCommandEventArgs e = new ListCommandEventArgs();
			e.ListItem = Items[Int32.Parse(eventArgument)];
			if (ItemCommand != null)
				ItemCommand(this, e);
		}

		protected override void RenderContent(HtmlTextWriter w)
		{
			for (int i = 0; i < Items.Count; i++)
				w.Write("<a href=\"" + Enc(Page.ClientScript.GetPostBackClientHyperlink(this, i.ToString())) + "\">" + Enc(Items[i].Text) + "</a><br/>");
		}
	}
}

namespace System.Web.UI.MobileControls.Adapters
{
	/// <summary>Vilken sidadapter enheten passar för, efter webbläsarens PreferredRenderingType.</summary>
	public class HtmlPageAdapter
	{
		public static bool DeviceQualifies(HttpContext context)
		{
			return context.Request.Browser.PreferredRenderingType.StartsWith("html");
		}
	}

	public class ChtmlPageAdapter
	{
		public static bool DeviceQualifies(HttpContext context)
		{
			return context.Request.Browser.PreferredRenderingType.StartsWith("chtml");
		}
	}

	public class WmlPageAdapter
	{
		public static bool DeviceQualifies(HttpContext context)
		{
			return context.Request.Browser.PreferredRenderingType.StartsWith("wml");
		}
	}

	public class UpWmlPageAdapter
	{
		public static bool DeviceQualifies(HttpContext context)
		{
			return WmlPageAdapter.DeviceQualifies(context) && context.Request.UserAgent.IndexOf("UP.Browser") >= 0;
		}
	}
}

/*
 * Gives names to the dialog protocol's numeric codes: control types for nType, dwFlags1 bits, font
 * flags, a numeric input type, a hidden state and a selection mask. Every member is defined as a
 * constant from Generic or ControlData, so each value always matches those classes and changes
 * with them.
 */
using System;
using Wts.Structs;

namespace Wts.ScrMaster
{
	/// <summary>
	/// Kontrolltyper som dialogerna skickar (nType).
	/// </summary>
	internal enum CtrlType
	{
		CT_LABEL = Generic.FM_TYPE_TEXT,
		CT_EDIT = Generic.FM_TYPE_DATA,			// Inmatningsfält, en rad
		CT_MULTILINE_EDIT = Generic.FM_TYPE_EDITM,	// Inmatningsfält, flera rader
		CT_IMAGE = Generic.FM_TYPE_BITMAP,
		CT_OWNERDRAWBUTTON = Generic.FM_TYPE_BITM3D,
		CT_PUSHBUTTON = Generic.FM_TYPE_PUSH,
		CT_CHECKBOX = Generic.FM_TYPE_CHECK,
		CT_DROP_DOWN_LIST = Generic.FM_TYPE_COMBO,
		CT_LISTBOX = Generic.FM_TYPE_LISTBOX
	}

	/// <summary>
	/// Flaggor i dwFlags1.
	/// </summary>
	internal enum ControlFlag
	{
		CF1_EVENTFLAG = Generic.FLAGS_HYPERLINK,	// Samma bit som FLAGS_PASSWD
		CF1_PHONE_CALL = Generic.FLAGS_PHONE,
		CF1_NO_BREAK = Generic.FLAGS_NOBREAK,
		CF1_ATTRIB_RIGHT = Generic.FLAGS_RIGHT,
		CF1_ATTRIB_CENTER = Generic.FLAGS_CENTER,
		CF1_IS_TEXTVIEW = Generic.FLAGS_TEXTVIEW,
		CF1_LINK_BUTTON = Generic.FLAGS_LINK
	}

	internal class FontFlags
	{
		public const UInt16 FF_BOLD = Generic.FONT_FLAGS_BOLD;
		public const UInt16 FF_ITALIC = Generic.FONT_FLAGS_ITALIC;
	}

	internal enum TypeStandard
	{
		ITYPE_NUMERIC = ControlData.CTRL_NUMERIC
	}

	internal enum State
	{
		ST_INVISIBLE = ControlData.CTRL_HIDDEN
	}

	internal class SetControlState
	{
		/// <summary>
		/// A const Int16 compiles only if CTRL_SELMASK fits in 16 signed bits.
		/// </summary>
		public const Int16 SCS_INDEXED = ControlData.CTRL_SELMASK;
	}
}

<%@ Page Language="C#" Inherits="Mobile.SysErr" AutoEventWireup="false" %>
<%@ Register TagPrefix="mobile" Namespace="System.Web.UI.MobileControls" Assembly="MobileControls" %>
<html>
<head><meta charset="utf-8"/><meta name="viewport" content="width=device-width"/><title>Systemfel</title></head>
<body>
<mobile:Form id="Form1" runat="server">
	<mobile:Image id="Image1" runat="server" AlternateText="Systemfel" />
	<mobile:TextView id="TextView1" runat="server" />
	<mobile:Label id="Label2" runat="server" Text="Försök igen om en stund." />
	<mobile:Link id="Link1" runat="server" Text="Tillbaka" />
</mobile:Form>
</body>
</html>

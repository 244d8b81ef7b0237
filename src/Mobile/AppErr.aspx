<%@ Page Language="C#" Inherits="Mobile.AppErr" AutoEventWireup="false" %>
<%@ Register TagPrefix="mobile" Namespace="System.Web.UI.MobileControls" Assembly="MobileControls" %>
<html>
<head><meta charset="utf-8"/><meta name="viewport" content="width=device-width"/><title>Fel</title></head>
<body>
<mobile:Form id="Form1" runat="server">
	<mobile:Image id="Image1" runat="server" AlternateText="Fel" />
	<mobile:Label id="Label1" runat="server" Text="Ett oväntat fel har uppstått." />
	<mobile:Label id="Label2" runat="server" Text="Felet är loggat." />
	<mobile:Link id="Link1" runat="server" Text="Tillbaka" />
</mobile:Form>
</body>
</html>

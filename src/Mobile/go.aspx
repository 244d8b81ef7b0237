<%@ Page Language="C#" Inherits="Mobile.TerminalPage" AutoEventWireup="false" %>
<%@ Register TagPrefix="mobile" Namespace="System.Web.UI.MobileControls" Assembly="MobileControls" %>
<html>
<head><meta charset="utf-8"/><meta name="viewport" content="width=device-width"/><title>Mobil</title></head>
<body>
<mobile:Form id="Form1" runat="server"></mobile:Form>
</body>
</html>

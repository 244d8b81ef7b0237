<%@ Page Language="C#" Inherits="Mobile.start" AutoEventWireup="false" %>
<%@ Register TagPrefix="mobile" Namespace="System.Web.UI.MobileControls" Assembly="MobileControls" %>
<html>
<body>
<mobile:Form id="Form1" runat="server"></mobile:Form>
</body>
</html>

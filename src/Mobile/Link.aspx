<%@ Page Language="C#" Inherits="Mobile.Link" AutoEventWireup="false" %>
<html>
<body>
</body>
</html>

<%@ Application Inherits="Mobile.Global" Language="C#" %>

<%@ Application Codebehind="Global.asax.cs" Inherits="IxteLin.MvcApplication" Language="C#" %>

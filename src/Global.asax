<%@ Application Codebehind="Global.asax.cs" Inherits="services.mvc.theme.WebApiApplication" Language="C#" %>

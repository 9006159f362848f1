<%@ Page Language="C#" Inherits="SharePointHost.HomePage" %>

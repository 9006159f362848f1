<%@ Page Language="C#" Inherits="SharePointHost.ControlPage" %>

<%@ Page Language="C#" Inherits="SharePointHost.WebPartPage" %>

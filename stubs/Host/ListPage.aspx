<%@ Page Language="C#" Inherits="SharePointHost.ListPage" %>

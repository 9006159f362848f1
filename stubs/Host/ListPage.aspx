<%@ Page Language="C#" Inherits="SharePointHost.ListPage" ValidateRequest="false" %>

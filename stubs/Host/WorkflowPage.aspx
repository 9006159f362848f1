<%@ Page Language="C#" Inherits="SharePointHost.WorkflowPage" %>

<%@ Page Language="C#" Inherits="SharePointHost.JobsPage" %>

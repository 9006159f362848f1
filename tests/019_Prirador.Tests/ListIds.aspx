<%@ Page Language="C#" %><% foreach (Microsoft.SharePoint.SPList l in Microsoft.SharePoint.SPContext.Current.Web.Lists) Response.Write(l.Title + "=" + l.ID + ";"); %>

<%@ WebHandler Language="C#" Class="Prirador.SharePoint.Calendar.ExchangeAttachmentHandler, Prirador.SharePoint.Calendar" %>

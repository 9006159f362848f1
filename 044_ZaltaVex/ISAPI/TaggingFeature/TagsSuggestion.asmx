<%@ WebService Language="C#" Class="Prirador.SharePoint.TagsSuggestion, Prirador.SharePoint.TaggingFeature" %>

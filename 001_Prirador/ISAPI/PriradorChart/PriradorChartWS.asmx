<%@ WebService Language="C#" Class="Prirador.SharePoint.Chart.PriradorChartWS, Prirador.SharePoint.Chart" %>

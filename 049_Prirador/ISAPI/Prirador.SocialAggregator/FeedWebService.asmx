<%@ WebService Language="C#" Class="Prirador.SocialAggregator.DataSources.FeedWebService, Prirador.SocialAggregator" %>

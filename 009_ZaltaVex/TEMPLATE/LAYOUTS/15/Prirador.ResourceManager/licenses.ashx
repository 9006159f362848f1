<%@ WebHandler Language="C#" Class="Prirador.ResourceManager.Api.Licenses, Prirador.ResourceManager" %>

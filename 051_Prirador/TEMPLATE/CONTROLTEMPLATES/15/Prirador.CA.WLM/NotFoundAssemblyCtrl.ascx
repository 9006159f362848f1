<%@ Control Language="C#" Inherits="Prirador.CA.WLM.ControlTemplates.NotFoundAssemblyCtrl, Prirador.CA.WLM" %>
<%-- Plainest form: names the product's licence class that this server could not load. --%>
<p class="ms-error">The licence class <%# AssemblyName %> of solution <%# SolutionName %> was not found on server <%# ServerName %>.
Deploy the solution to this server.</p>

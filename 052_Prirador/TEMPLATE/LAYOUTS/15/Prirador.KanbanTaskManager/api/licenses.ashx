<%@ WebHandler Language="C#" Class="KanbanApiHandler" %>

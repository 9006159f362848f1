<%@ Page Language="C#" Inherits="Prirador.KanbanTaskManager.Services.GetViews, Prirador.KanbanTaskManager" %>

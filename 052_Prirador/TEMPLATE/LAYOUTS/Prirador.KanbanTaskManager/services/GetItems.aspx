<%@ Page Language="C#" Inherits="Prirador.KanbanTaskManager.Services.GetItems, Prirador.KanbanTaskManager" %>

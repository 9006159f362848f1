<%@ Page Language="C#" Inherits="Prirador.KanbanTaskManager.Services.UpdateItem, Prirador.KanbanTaskManager" %>

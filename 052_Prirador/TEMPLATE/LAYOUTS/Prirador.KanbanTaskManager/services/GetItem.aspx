<%@ Page Language="C#" Inherits="Prirador.KanbanTaskManager.Services.GetItem, Prirador.KanbanTaskManager" %>

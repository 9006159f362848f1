/*
 * One comment prepared for display, holding the HTML-ready message, its author and a timestamp
 * string.
 */
using System;
using Prirador.KanbanTaskManager.Entities;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    public class CommentData
    {
        public string created { get; set; }
        public string message { get; set; }
        public UserData createdBy { get; set; }

        public CommentData(string value, DateTime date, UserData user)
        {
            // The value must not be null. Only "\n" is replaced, so a "\r\n" ending keeps its "\r"
            // before the "<br/>".
            message = value.Replace("\n", "<br/>");
            createdBy = user;
            // This gives a sortable local-time form with no offset and no fractional seconds.
            created = date.ToString("yyyy-MM-ddTHH:mm:ss");
        }
    }
}

/*
 * Builds the CAML ViewFields fragment that limits list queries to the fields a card needs.
 */
using Microsoft.SharePoint;
using System;
using Prirador.KanbanTaskManager.Services;

namespace Prirador.KanbanTaskManager.Helpers
{
    public static class SPHelper
    {
        #region Public Methods

        /// <summary>
        /// Looks up each configured field by GUID in the list and emits a FieldRef with its
        /// internal name, in the order title, user, choice and then the optional description. For
        /// example, fields named Title, AssignedTo and Status produce three FieldRef elements, and
        /// a description ID of Guid.Empty adds no fourth.
        /// </summary>
        public static string GetViewFields(RequestParameter _parameters)
        {
            string fieldTitleName = _parameters.ListInstance.Fields[_parameters.TitleFieldId].InternalName;
            string fieldUserName = _parameters.ListInstance.Fields[_parameters.UserFieldId].InternalName;
            string fieldStageName = _parameters.ListInstance.Fields[_parameters.ChoicesFieldId].InternalName;

            string fields = string.Format("<FieldRef Name='{0}' />", fieldTitleName)
                + string.Format("<FieldRef Name='{0}' />", fieldUserName)
                + string.Format("<FieldRef Name='{0}' />", fieldStageName);

            if (!_parameters.ShortDescFieldId.Equals(Guid.Empty))
            {
                string fieldShortDescriptionName = _parameters.ListInstance.Fields[_parameters.ShortDescFieldId].InternalName;
                fields += string.Format("<FieldRef Name='{0}' />", fieldShortDescriptionName);
            }

            return fields;
        }

        #endregion Public Methods
    }
}

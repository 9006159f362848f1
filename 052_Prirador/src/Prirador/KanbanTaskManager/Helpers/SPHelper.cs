using Microsoft.SharePoint;
using System;
using Prirador.KanbanTaskManager.Services;

namespace Prirador.KanbanTaskManager.Helpers
{
    public static class SPHelper
    {
        #region Public Methods

        public static string GetViewFields(RequestParameter _parameters)
        {
            string fieldTitleName = _parameters._list.Fields[_parameters.TitleFieldId].InternalName;
            string fieldUserName = _parameters._list.Fields[_parameters.UserFieldId].InternalName;
            string fieldStageName = _parameters._list.Fields[_parameters.FieldChoiceId].InternalName;

            string fields = string.Format("<FieldRef Name='{0}' />", fieldTitleName)
                + string.Format("<FieldRef Name='{0}' />", fieldUserName)
                + string.Format("<FieldRef Name='{0}' />", fieldStageName);

            if (!_parameters.ShortDescriptionFieldId.Equals(Guid.Empty))
            {
                string fieldShortDescriptionName = _parameters._list.Fields[_parameters.ShortDescriptionFieldId].InternalName;
                fields += string.Format(",<FieldRef Name='{0}'/>", fieldShortDescriptionName);
            }

            return fields;
        }

        #endregion Public Methods
    }
}

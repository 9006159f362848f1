/*
 * Builds a reduced copy of a data source setting for use as a calendar item extension. The type,
 * ID, name and tooltip flag are copied, and only a fixed set of display-related parameters is
 * carried over.
 */
using System;

namespace Prirador.SharePoint.Calendar
{
    public class DataSourceHelper
    {
        public static DataSourceSetting CreateCalendarItemExtension(DataSourceSetting dataSource)
        {
            var n_DataSource = new DataSourceSetting();
            n_DataSource.DataSourceType = dataSource.DataSourceType;
            n_DataSource.ID = dataSource.ID;
            n_DataSource.Name = dataSource.Name;
            n_DataSource.DiableOpenDeleteFromTooltip = dataSource.DiableOpenDeleteFromTooltip;
            foreach (string param in dataSource.DataSourceParams.Keys)
            {
                // Whitelist of parameters to keep; any other key is left out of the copy, together
                // with its value.
                if (param.Equals("CalendarColor") || param.Equals("ShowAttachments") || param.Equals("ShowAttachmentsOnlyPictures") || param.Equals("ShowAttachmentsAllowPreview") || param.Equals("ChoiceColor") || param.Equals("PercentFieldColor") || param.Equals("PercentFieldHeight") || param.Equals("Enabled"))
                {
                    n_DataSource.DataSourceParams.Add(param, dataSource.DataSourceParams[param]);
                }
            }
            return n_DataSource;
        }
    }
}

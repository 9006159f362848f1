/*
 * Builds a reduced copy of a data source setting that keeps its type, ID and name plus only a
 * fixed set of display parameters. Every other parameter is left out of the copy, and the original
 * setting is not changed.
 */
using System;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.XPath;
using System.Web.Script.Serialization;
using System.Web;

namespace Prirador.SharePoint.MiniCalendar
{
    public class DataSourceHelper
    {
        public static DataSourceSetting CreateCalendarItemExtension(DataSourceSetting dataSource)
        {
            DataSourceSetting result = new DataSourceSetting();
            result.DataSourceType = dataSource.DataSourceType;
            result.ID = dataSource.ID;
            result.Name = dataSource.Name;
            foreach (var key in dataSource.DataSourceParams.Keys)
            {
                // Key matching is exact and case-sensitive, so a differently cased key such as
                // "calendarcolor" is not copied.
                if (key.Equals("CalendarColor")
                    || key.Equals("ShowAttachments")
                    || key.Equals("ShowAttachmentsOnlyPictures")
                    || key.Equals("ShowAttachmentsAllowPreview")
                    || key.Equals("ChoiceColor")
                    || key.Equals("PercentFieldColor")
                    || key.Equals("PercentFieldHeight")
                    || key.Equals("Enabled")
                    )
                {
                    result.DataSourceParams.Add(key, dataSource.DataSourceParams[key]);
                }
            }
            return result;
        }
    }
}

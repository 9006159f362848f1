/*
 * Builds chart series for the current list. Items that have a value in the chosen column are
 * grouped by that value, and each group is broken down by the user ids found in the user field.
 * Request parameters are checked and turned into a CAML query, and the resulting list of series is
 * serialized into the response.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Model.Charts;

internal class GroupedChartHandler : ApiHandlerBase
{
    internal GroupedChartHandler(System.Web.HttpContext context) : base(context)
    {
    }

    protected override void ProcessRequest()
    {
        var colValues = GetParameter("columnValues");
        var colField = GetParameter("columnField");
        var whoField = GetParameter("userField");
        var connection = GetParameter("connection");

        // The optional connection parameter arrives URL-encoded and is used as a ready-made CAML
        // condition, so it is decoded before being ANDed into the where clause.
        if (!string.IsNullOrEmpty(connection))
            connection = HttpUtility.UrlDecode(connection);

        Guard.ThrowIfNullOrEmpty(colValues, "ColumnValues");
        Guard.ThrowIfNullOrEmpty(colField, "ColumnField");
        Guard.ThrowIfNullOrEmpty(whoField, "UserField");

        // Empty entries are dropped, so "New,,Done," yields two values; later, only the first and
        // last entries matter, for choosing colors.
        var arrValues = colValues.Split(",".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);

        var res = GetEntryData(colField, arrValues, whoField, connection);
        var serialized = SerializeHelper.Serialize(res);
        WriteResponse(serialized);
    }


    private List<SerieModel> GetEntryData(string columnFieldValue, string[] columnValues, string whoField, string filter)
    {
        var keyField = CAML.ViewFields(new[] { CAML.FieldRef(columnFieldValue), CAML.FieldRef(whoField) });
        var sortBy = CAML.OrderBy(new OrderByField(columnFieldValue, false));

        string statement = string.Empty;
        if (string.IsNullOrEmpty(filter))
        {
            statement = CAML.Where(CAML.IsNotNull(CAML.FieldRef(columnFieldValue)));
        }
        else
        {
            statement = CAML.Where(CAML.And(filter, CAML.IsNotNull(CAML.FieldRef(columnFieldValue))));
        }

        // Recursive scope includes items inside folders, and int.MaxValue as the row limit returns
        // every matching item in one call.
        SPQuery query = new SPQuery()
        {
            ViewXml = CAML.ViewQuery(SPViewScope.Recursive, statement, sortBy, keyField, int.MaxValue)
        };

        var entryData = new List<SerieModel>();
        var defaultColors = new ColorPalette();

        // All items are loaded, then grouped by the text of the column value; the IsNotNull
        // condition keeps that value present for every returned item.
        foreach (var g in Web.Lists[ListId].GetItems(query).Cast<SPListItem>().ToList().GroupBy(s => s[columnFieldValue].ToString()))
        {
            string color = string.Empty;

            // With columnValues "New,Active,Done", group "New" is red, "Done" green and any other
            // blue; with a single value, first and last coincide and red wins because it is tested
            // first.
            if (g.Key == columnValues.First()) color = defaultColors.GetRedColor();
            else if (g.Key == columnValues.Last()) color = defaultColors.GetGreenColor();
            else color = defaultColors.GetBlueColor();

            var serie = new SerieModel(g.Key, color, 1)
            {
                count = g.Count(),
            };

            var iusers = new List<int>();

            foreach (SPListItem i in g)
            {
                object ob = i[whoField];

                // A missing user counts under id 0, a single user value's text is parsed into its
                // lookup id, and a multi-user value adds one id per person; other value types add
                // nothing.
                if(ob == null)
                {
                    iusers.Add(0);
                }
                else if (ob is string)
                {
                    var us_val = new SPFieldUserValue(Web, ob.ToString());
                    iusers.Add(us_val.LookupId);
                }
                else if (ob is SPFieldUserValueCollection)
                {
                    var obc = ob as SPFieldUserValueCollection;
                    iusers.AddRange(obc.Select(o => o.LookupId));
                }
            }

            // Counts per user id, so a "Done" group whose items have users 5, 5 and none gives
            // groups "5" = 2 and "0" = 1, while serie.count is 3; a multi-user item adds to
            // several groups.
            foreach (var gi in iusers.GroupBy(i => i))
            {
                serie.AddGroup(gi.Key.ToString(), gi.Count());
            }

            entryData.Add(serie);
        }

        return entryData;
    }
}

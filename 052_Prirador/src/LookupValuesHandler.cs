/*
 * Returns the selectable items behind a lookup field of the current list. A GET request must name
 * the action getlookupvalues in parameter c and give the field's internal name in fieldName. The
 * field's own properties point to the source web, list and display column, which are queried and
 * serialized as ID and name pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Api;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Model.Dto;

internal class LookupValuesHandler : ApiHandlerBase
{
    internal LookupValuesHandler(System.Web.HttpContext context) : base(context)
    {
    }

    protected override void ProcessRequest()
    {
        switch (Method)
        {
            case HttpMethod.Get:
                GetCall();
                break;
        }
    }

    private void GetCall()
    {
        var callback = GetParameter("c");

        // The action is compared case-insensitively through ToLower; any other action throws
        // NotSupportedException carrying its name.
        switch (callback.ToLower())
        {
            case "getlookupvalues":
                {
                    GetLookupValues();
                }
                break;
            default:
                throw new System.NotSupportedException(callback);
        }
    }

    private void GetLookupValues()
    {
        var fieldName = GetParameter("fieldName");
        Guard.ThrowIfNullOrEmpty(fieldName, "FieldName");

        SPField field = Web.Lists[ListId].Fields.GetFieldByInternalName(fieldName);

        IEnumerable<LookupItemData> lmeta = null;

        // Only the two field type names below are handled; any other type, including a standard
        // lookup, throws NotSupportedException with the type name.
        switch (field.TypeAsString)
        {
            case "Sparqube.LookupColumn":
            case "Sparqube.LookupColumnMulti":
                {
                    lmeta = GetLookupMeta(field);
                }
                break;
            default:
                throw new System.NotSupportedException(field.TypeAsString);
        }

        var answer = SerializeHelper.Serialize(lmeta);

        WriteResponse(answer);
    }

    private IEnumerable<LookupItemData> GetLookupMeta(SPField field)
    {
        // The web and list properties are parsed with new Guid, so a malformed value throws
        // FormatException before any query runs.
        var webId = field.GetProperty("WebId").ToString();
        var listId = field.GetProperty("List").ToString();
        var fieldValueShow = field.GetProperty("ShowField").ToString();
        var result = new List<LookupItemData>();
        // The source web may differ from the current one, so it is opened within the same site and
        // disposed by the using block after the results are copied into plain objects.
        using (var web = Site.OpenWeb(new Guid(webId)))
        {
            var list = web.Lists[new Guid(listId)];
            var where = CAML.Where(CAML.IsNotNull(CAML.FieldRef(fieldValueShow)));
            var orderBy = CAML.OrderBy(new OrderByField(fieldValueShow));
            var fields = CAML.ViewFields(new[] { CAML.FieldRef(fieldValueShow), CAML.FieldRef("ID") });

            SPQuery query = new SPQuery() { ViewXml = CAML.ViewQuery(SPViewScope.Recursive, where, orderBy, fields, int.MaxValue) };
            // Items without a display value are filtered out and the rest are sorted by it, so
            // every Name read here is non-null.
            foreach (SPListItem item in list.GetItems(query))
                result.Add(new LookupItemData()
                {
                    ID = item.ID,
                    Name = item[fieldValueShow].ToString()
                });
        }
        return result;
    }
}

/*
 * Finds the lists related to a SharePoint list, and finds the RelatedItemsField that belongs to a
 * lookup field. Both are exposed through IListService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Prirador.RelatedItems.Model;

namespace Prirador.RelatedItems.Services
{
	internal class ListService : IListService
	{
		public IList<RelatedList> FindRelatedLists(SPList parentList)
		{
			var res = new List<RelatedList>();

			// Related fields are grouped by the list they point to, so each list id yields one
			// RelatedList. That list's web id is taken from the first field in its group.
			var grouppedFields = parentList.GetRelatedFields().Cast<SPRelatedField>().GroupBy(x => x.ListId).ToDictionary(g => g.Key, g => g.ToList());
			foreach (var listId in grouppedFields.Keys)
			{
				var spFields = grouppedFields[listId];
				if (!spFields.Any()) continue;
				var related = new RelatedList(spFields.First().WebId, listId, spFields);
				res.Add(related);
			}

			return res;
		}

		public RelatedItemsField FindField(SPFieldLookup relatedLookup)
		{
			// Searches the lookup's target list in the current web for a RelatedItemsField whose
			// settings name this lookup's id, and returns null if none does.
			foreach (var field in SPContext.Current.Web.Lists[new Guid(relatedLookup.LookupList)].Fields.OfType<RelatedItemsField>())
			{
				if (field.Settings.FieldId == relatedLookup.Id)
					return field;
			}
			return null;
		}
	}
}

/*
 * Looks up the lists related to a SharePoint list, and the field that matches a given lookup
 * field.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;
using Prirador.RelatedItems.Model;

namespace Prirador.RelatedItems.Services {
  interface IListService {
    IList<RelatedList> FindRelatedLists(SPList parentList);
    RelatedItemsField FindField(SPFieldLookup relatedLookup);
  }
}

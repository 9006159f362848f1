/*
 * Looks up a list by id, returning null instead of throwing when the lookup fails for any reason.
 */
using Microsoft.SharePoint;
using System;

namespace Prirador.KanbanTaskManager.Helpers
{
    public static class WebExtension
    {
        public static SPList TryGetList(this SPWeb web, Guid listId)
        {
            try
            {
                return web.Lists.GetList(listId, false);
            }
            catch { }
            return null;
        }        
    }
}

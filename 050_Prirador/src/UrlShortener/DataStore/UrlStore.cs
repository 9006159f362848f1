/*
 * Wraps a ShortenerList kept on the first site collection of the local Central Administration web
 * application, and ties one record id to every save. Constructing it opens that site and ensures
 * the list exists. Callers must Dispose the object to release the site. Lookups and removals go by
 * short name, while saves go by the bound id, so each id owns one entry whose name and URL are
 * replaced on later saves.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.UrlShortener.Helpers;

namespace Prirador.UrlShortener.DataStore
{
    #region UrlStore
    internal class UrlStore : IDisposable
    {
        private readonly ShortenerList _shoretenerList;
        private readonly string _recordId;
        private readonly SPSite _site;

        internal UrlStore(string id)
        {
            var service = SPAdministrationWebApplication.Local;
            SPSite site = service.Sites[0];
            _shoretenerList = new ShortenerList(site);
            _recordId = id;
            _site = site;
        }

        public void Dispose()
        {
            _site.Dispose();
        }

        internal bool ContainsName(string shortUrlName)
        {
            return _shoretenerList.ContainsName(shortUrlName);
        }

        internal bool ContainsId(string id)
        {
            return _shoretenerList.ContainsId(id);
        }

        /// <summary>
        /// Getting returns the long URL for the name, or null. Setting a value saves it under the
        /// bound id. Setting null deletes the first item with that short name.
        /// </summary>
        internal string this[string shortUrlName]
        {
            get
            {
                return _shoretenerList.GetByName(shortUrlName);

            }
            set
            {
                if (value != null)
                {
                    _shoretenerList.Save(shortUrlName, value, _recordId);
                }
                else
                {
                    _shoretenerList.Remove(shortUrlName);
                }
            }
        }

        /// <summary>
        /// Returns the short name stored for this instance's record id, or null when that id has no
        /// entry yet.
        /// </summary>
        internal string GetShortNameCurrentSession()
        {
            return _shoretenerList.GetShortNameById(_recordId);
        }

        internal void Remove(string shortUrlName)
        {
            // The presence check adds an extra query before the indexer's null path deletes the
            // item.
            if (ContainsName(shortUrlName))
            {
                this[shortUrlName] = null;
            }
        }
    }
    #endregion
}

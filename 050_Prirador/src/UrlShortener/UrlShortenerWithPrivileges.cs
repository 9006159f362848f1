/*
 * Wraps UrlShortener so that construction, which opens the store and resolves the web application,
 * and Save both run under RunWithElevatedPrivileges. The GetShortUrl calls and properties run as
 * the calling user.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.UrlShortener
{
    internal class UrlShortenerWithPrivileges : IDisposable
    {
        private UrlShortener _urlShortener;
        internal string RelativeLongUrl { get { return _urlShortener.RelativeLongUrl; } }
        internal string ShortName { get { return _urlShortener.ShortName; } }

        internal UrlShortenerWithPrivileges(string url, string recordId, SPUrlZone zone)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                _urlShortener = new UrlShortener(url, recordId, zone);
            });
        }

        public void Dispose()
        {
            // Disposing the wrapped shortener also disposes its UrlStore.
            _urlShortener.Dispose();
        }

        internal string GetShortUrl()
        {
            return _urlShortener.GetShortUrl();
        }

        internal string GetShortUrl(string name)
        {
            return _urlShortener.GetShortUrl(name);
        }

        internal void Save()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                _urlShortener.Save();
            });
        }
    }
}

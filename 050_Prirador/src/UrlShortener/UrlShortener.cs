/*
 * Maps a long URL to a short name and stores the mapping. The constructor splits the URL into
 * path-and-query plus its web application's Default-zone URL. GetShortUrl picks a random or given
 * name and returns the full short URL only when that name is free or belongs to this record's
 * session. Save writes the pair as XML under the name. The short URL's host comes from the
 * configured shortener web application, resolved in the zone passed in.
 */
using System;
using Microsoft.SharePoint;
using Prirador.UrlShortener.Configuration;
using Prirador.UrlShortener.DataStore;
using Prirador.UrlShortener.Helpers;
using Microsoft.SharePoint.Administration;

namespace Prirador.UrlShortener
{
    internal class UrlShortener : IDisposable
    {
        /// <summary>
        /// The 52 letters serve as the digits of a base-52 number in Encode.
        /// </summary>
        private const string alphabet = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        internal string RelativeLongUrl { get { return _relativeLongUrl; } }
        internal string ShortName { get { return _shortName; } }

        private string _relativeLongUrl = string.Empty;
        private string _shortName = string.Empty;
        private string _webAppUrlForLong = string.Empty;
        private readonly UrlStore _urlStore;
        private SPUrlZone _zone;
        public SPUrlZone Zone { get { return this._zone; } set { _zone = value; } }

        internal UrlShortener(string url, string recordId, SPUrlZone zone)
        {
            var uri = new Uri(url);
            _relativeLongUrl = uri.PathAndQuery;
            _webAppUrlForLong = SPWebApplication.Lookup(uri).GetResponseUri(SPUrlZone.Default).AbsoluteUri;
            _urlStore = new UrlStore(recordId);
            _zone = zone;
        }

        public void Dispose()
        {
            _urlStore.Dispose();
        }

        internal string GetShortUrl()
        {

            if (string.IsNullOrEmpty(_shortName))
            {
                // A random name is generated only once per instance. Later calls reuse it, as they
                // do a name set by GetShortUrl(name).
                _shortName = GenerateShortName();
            }
            return GenerateShortUrl();
        }

        internal string GetShortUrl(string name)
        {
            // The name is assigned before the availability check, whatever the check returns.
            _shortName = name;
            return GenerateShortUrl();
        }

        internal void Save()
        {
            var longUrl = new LongUrl();
            longUrl.RelativeUrl = _relativeLongUrl;
            longUrl.WebApplicationUrl = _webAppUrlForLong;
            _urlStore[_shortName] = longUrl.ToXml();
        }

        private string GenerateShortUrl()
        {
            var available = false;
            if (!_urlStore.ContainsName(_shortName))
            {
                available = true;
            }
            else if(_urlStore.GetShortNameCurrentSession() == _shortName)
            {
                available = true;
            }
            var result = string.Empty;
            if (available)
            {
                result = GetUrlOfShortenerWebApp() + _shortName;
            }
            return result;
        }
        
        /// <summary>
        /// Digits come out least significant first. Example: 53 gives 53 % 52 = 1 → "b", then 1 →
        /// "b", so "bb". Any int needs at most 6 letters, since 52^6 exceeds int.MaxValue. Math.Abs
        /// throws OverflowException for int.MinValue.
        /// </summary>
        private static string Encode(int id)
        {
            id = Math.Abs(id);
            if (id == 0)
            {
                return alphabet[0].ToString();
            }
            var encoded = string.Empty;
            while (id > 0)
            {
                encoded = encoded + alphabet[id % alphabet.Length];
                id = id / alphabet.Length;
            }
            return encoded;
        }

        private string GenerateShortName()
        {
            // The new GUID in the hashed text makes each call give a different name, even for the
            // same URL.
            return Encode((_relativeLongUrl + Guid.NewGuid()).GetHashCode());
        }

        private string GetUrlOfShortenerWebApp()
        {
            var configStore = new ConfigManager(SPContext.Current.Site.WebApplication);
            var shortenerWebAppUrl = configStore.GetShortUrl();
            // A web application with no setting of its own falls back to the farm-wide default.
            if (string.IsNullOrEmpty(shortenerWebAppUrl))
            {
                shortenerWebAppUrl = ConfigManager.GetDefaultShortUrl();
            }
            var webApplication = SPWebApplication.Lookup(new Uri(shortenerWebAppUrl));
            
            var urlBase = webApplication.GetResponseUri(Zone).AbsoluteUri;            
            return urlBase.TrimEnd('/') + @"/";
        }
    }
}

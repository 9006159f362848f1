/*
 * Links the server-side data-source settings to their client copies. getSocialAggregatorWebPart
 * opens the page named by a client object and finds the web part stored under its StorageId.
 * GetDataSources and GetDataSource read the full settings from that web part, while
 * GetClientDataSources and GetClientDataSource reduce them for the client. GetConfig derives a
 * single Enabled flag from the client sources.
 */
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Prirador.SocialAggregator.Dto;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Security;

namespace Prirador.SocialAggregator
{
	public class FeedDataSourceHelper
	{
		private static SocialAggregatorWebPart getSocialAggregatorWebPart(ClientFeedDataSources feedSources)
		{
			// Returns null when there are no settings or no WebId; GetDataSources treats null as
			// no web part.
			if (feedSources == null)
				return null;
			if (string.IsNullOrEmpty(feedSources.WebId)) return null;
			SocialAggregatorWebPart webPart = null;
			using (SPSite site = new SPSite(feedSources.AsmxPath))
			{
				using (SPWeb web = site.OpenWeb())
				{
					// The user-scoped view of the page is tried first; if it has no matching web
					// part, the shared view is used instead.
					SPLimitedWebPartManager m = web.GetLimitedWebPartManager(feedSources.PageUrl, PersonalizationScope.User);
					if (m != null)
						webPart = m.WebParts[feedSources.StorageId] as SocialAggregatorWebPart;

					if ((m == null) || (webPart == null))
					{
						if (m != null)
						{
							m.Web.Dispose();
							m.Dispose();
						}
						m = web.GetLimitedWebPartManager(feedSources.PageUrl, PersonalizationScope.Shared);
						webPart = m.WebParts[feedSources.StorageId] as SocialAggregatorWebPart;
					}
					m.Web.Dispose();
					m.Dispose();
				}
			}
			return webPart;
		}


		public static FeedDataSources GetDataSources(ClientFeedDataSources sources)
		{
			var webPart = getSocialAggregatorWebPart(sources);
			if (webPart==null)
			{
				// Returns an empty settings object when no web part is found, so callers get
				// default settings instead of null.
				return new FeedDataSources();
			}
			return webPart.DataSources;
		}

		public static FeedConfig GetConfig(ClientFeedDataSources sources)
		{
			var r = new FeedConfig();
			r.ClientId = sources.ClientId;
			// Example: sources that are all read-only, or none at all, keep enabled true and yield
			// Enabled "False"; one editable source makes it "True".
			var enabled = true;
			foreach (var s in sources.DataSource)
			{
				if (!s.IsReadOnly)
				{
					enabled = false;
					break;
				}
			}
			r.Params.Add(new FeedConfigParam("Enabled", (!enabled).ToString()));

			return r;
		}

		public static FeedDataSource GetDataSource(ClientFeedDataSources sources, ClientFeedDataSource source)
		{
			var dataSources = GetDataSources(sources);
			if (dataSources != null && dataSources.DataSource != null)
			{
				foreach (var s in dataSources.DataSource)
				{
					// Matched by ID, which GetClientDataSource copies from the server item;
					// returns null when no item matches.
					if (s.ID.Equals(source.ID))
					{
						return s;
					}
				}
			}
			return null;
		}

		public static FeedDataSources GetSampleDataSources()
		{
			var r = new FeedDataSources();
			r.DisplayMax = 10;
			
			return r;
		}

		static FeedDataSource GetFeedDataSourceTwitter(string screenName)
		{
			var r = new FeedDataSource()
			            {
			            	Name = screenName,
							DataSourceType = DataSourceListType.Twitter.ToString(),
							IsReadOnly = true
			            };
			// The underscore makes this parameter server-only: GetClientDataSource leaves it out
			// of the client copy.
			r.DataSourceParams.Add("_screenname", screenName);
			r.DisplayMin = 4;
			r.DisplayMax = 20;

			return r;
		}

		public static ClientFeedDataSources GetClientDataSources(FeedDataSources sources)
		{
			var r = new ClientFeedDataSources();

			if (sources != null)
			{
				r.DisplayMax = sources.DisplayMax;
				r.PageUrl = sources.PageUrl;
				r.StorageId = sources.StorageId;
				r.WebId = sources.WebId;
				r.AsmxPath = sources.AsmxPath;
				r.DisplayMode = sources.DisplayMode;
				r.MessageLengthMax = sources.MessageLengthMax;
				r.UserDomain = sources.UserDomain;
				r.UserName = sources.UserName;
				r.UserPass = sources.UserPass;

				var list = new List<ClientFeedDataSource>();
				if (sources.DataSource != null)
				{
					foreach (var s in sources.DataSource)
					{
						list.Add(GetClientDataSource(s));
					}
				}
				// An array is assigned even when the input list is null, so DataSource is non-null
				// whenever sources is.
				r.DataSource = list.ToArray();
			}

			return r;
		}

		public static ClientFeedDataSource GetClientDataSource(FeedDataSource source)
		{
			var r = new ClientFeedDataSource();
			r.ID = source.ID;
			r.IsReadOnly = source.IsReadOnly;
			r.DataSourceType = source.DataSourceType;
			r.Name = source.Name;
			r.Weight = source.Weight;
			
			foreach (var s in source.DataSourceParams.Keys)
			{
				// Example: params with keys _screenname and count give a client copy holding only
				// count.
				if (!s.StartsWith("_"))
				{
					r.DataSourceParams.Add(s, source.DataSourceParams[s]);
				}
			}
			return r;
		}
	}
}

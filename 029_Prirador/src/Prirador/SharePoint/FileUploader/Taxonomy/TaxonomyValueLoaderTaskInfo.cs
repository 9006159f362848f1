/*
 * Describes one term tree request: site, anchor, store and term set ids, language and the
 * Recursive flag, plus the callbacks waiting for its result. GetKey joins the request fields with
 * "/" so that equal requests share one load and one cached tree; the callbacks are not part of the
 * key.
 */
using System.Collections.Generic;
using System;

namespace Prirador.SharePoint.FileUploader.Taxonomy
{
    public class TaxonomyValueLoaderTaskInfo
	{
		private string _siteUrl;
		private string _anchorId;
		private string _sspId;
		private string _termSetId;
		private int _language;
		private List<EventHandler<TaxonomyValueLoadedEventArgs>> _callbacks;
		private bool _recursive;
        
		public string SiteUrl
		{
			get
			{
				return _siteUrl;
			}
			set
			{
				_siteUrl = value;
			}
		}
		public string AnchorId
		{
			get
			{
				return _anchorId;
			}
			set
			{
				_anchorId = value;
			}
		}
		public string SspId
		{
			get
			{
				return _sspId;
			}
			set
			{
				_sspId = value;
			}
		}
		public string TermSetId
		{
			get
			{
				return _termSetId;
			}
			set
			{
				_termSetId = value;
			}
		}
		public int Language
		{
			get
			{
				return _language;
			}
			set
			{
				_language = value;
			}
		}
		public List<EventHandler<TaxonomyValueLoadedEventArgs>> Callbacks
		{
			get
			{
				return _callbacks;
			}
			private set
			{
				_callbacks = value;
			}
		}
		public bool Recursive
		{
			get
			{
				return _recursive;
			}
			set
			{
				_recursive = value;
			}
		}

		public TaxonomyValueLoaderTaskInfo()
		{
			// Recursive defaults to true, so a new request loads the whole subtree unless it is
			// turned off.
			Recursive = true;
			Callbacks = new List<EventHandler<TaxonomyValueLoadedEventArgs>>();
		}

		public string GetKey()
		{
			// Example: values s, a, p, t, language 5 and recursive true give "s/a/p/t/5/True"; a
			// null field becomes empty text between its slashes.
			return CreateKey(SiteUrl, 
                                AnchorId,
                                SspId,
                                TermSetId,
                                Language.ToString(),
                                Recursive.ToString()
                                );
		}

		public static string CreateKey(params string[] values)
		{
			return String.Join("/", values);
		}
	}
}

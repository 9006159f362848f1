/*
 * Carries a client id and a list of name/value string pairs; GetConfig in FeedDataSourceHelper
 * fills one with an "Enabled" entry.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SocialAggregator.Dto
{
	[Serializable]
	public class FeedConfig
	{
		public string ClientId { set; get; }
		public List<FeedConfigParam> Params = new List<FeedConfigParam>();
	}
    [Serializable]
    public class FeedConfigParam
    {
        public string Name { set; get; }
        public string Value { set; get; }

        public FeedConfigParam()
        {

        }

        public FeedConfigParam(string name, string value)
        {
			this.Name = name;
			this.Value = value;
        }
    }
}

/*
 * Carries a client's configuration as a list of name/value pairs; GetConfig fills it with a single
 * Enabled entry whose value is "True" or "False".
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.SocialAggregator.Dto
{
    [Serializable]
    public class FeedConfig
    {
        public string ClientId { get; set; }
        public List<FeedConfigParam> Params = new List<FeedConfigParam>();

    }

    [Serializable]
    public class FeedConfigParam
    {
        public FeedConfigParam() { }
        public FeedConfigParam(string c, string e)
        {
            Name = c;
            Value = e;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }
}

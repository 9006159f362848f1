/*
 * Shared string keys used by the tool parts and templates, mostly the names of entries in their
 * property dictionaries, plus other settings keys and consumer credential values. A tool part and
 * its template must agree on a key. For example, SettingsToolPart reads "_globalxslt", which
 * SettingsToolPartTemplate writes as a literal string.
 */
namespace Prirador.SocialAggregator
{
    public class Constants
    {
        public const string SPWebIdProperty = "SPWebId";
        public const string EnabledProperty = "Enabled";
        public const string UrlProperty = "_url";
        public const string ScreenNameProperty = "_screenname";
        public const string PinProperty = "_pin";
        public const string AccountProperty = "_account";
        public const string PasswordProperty = "_password";
        public const string AuthenticateProperty = "_auth";
        public const string XsltProperty = "_xslt";
        /// <summary>
        /// SettingsToolPartTemplate writes "_globalxslt", "_globalcss" and "MaxDisplayCount" as
        /// literals, so renaming these values here would stop SettingsToolPart from finding them.
        /// </summary>
        public const string GlobalXsltProperty = "_globalxslt";
        public const string GlobalCssProperty = "_globalcss";
        public const string MaxDisplayCountProperty = "MaxDisplayCount";
        public const string FeedDataSourcesProperty = "FeedDataSources";
        /// <summary>
        /// ToolPartBase fills these keys with the same web part values as the global XSLT and CSS
        /// keys.
        /// </summary>
        public const string ConfigXslProperty = "ConfigXsl";
        public const string ConfigCssProperty = "ConfigCss";
        public const string ConsumerKey = "YOUR_CONSUMER_KEY";
        public const string ConsumerSecret = "YOUR_CONSUMER_SECRET";
        public const string TokenProperty = "_Token";
        public const string TokenSecretProperty = "_TokenSecret";
        public const string AllowDeleteProperty = "delete";
    }
}

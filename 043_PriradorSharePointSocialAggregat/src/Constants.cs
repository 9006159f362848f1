/*
 * Names the keys under which a data source's settings are stored in its DataSourceParams
 * dictionary and in web part configuration, and also holds the Twitter consumer values. The
 * leading underscore is a rule, not a style. FeedDataSourceHelper.GetClientDataSource copies a
 * parameter to the client only when its key does not start with '_'. So the URL, screen name,
 * account, password, XSLT, CSS, token and token secret keys stay on the server, while keys such as
 * Enabled and MaxDisplayCount reach the browser. Adding or dropping that underscore when renaming
 * a key therefore changes what the client sees.
 */
using System;
using System.Linq;

namespace Prirador.SharePoint.SocialAggregator
{
    /// <summary>
    /// Holds only compile-time constants. Const values are copied into the assemblies that use
    /// them, so changing one means rebuilding every such assembly. Values already saved under an
    /// old key in stored web part data will no longer be found under a new key. EnabledProperty is
    /// written by FeedDataSourceHelper.GetConfig as a FeedConfigParam name, and ScreenNameProperty
    /// is the key GetSampleDataSource fills with the Twitter screen name.
    /// </summary>
    public class Constants
    {
        #region SectionParams

        /// <summary>
        /// Section identifier property
        /// </summary>
        public const string SPWebIdProperty = "SPWebId";
        /// <summary>
        /// Flag property that shows is current section enabled or not
        /// </summary>
        public const string EnabledProperty = "Enabled";
        /// <summary>
        /// Section url property, used foe RSS and Atom sections
        /// </summary>
        public const string UrlProperty = "_url";
        /// <summary>
        /// Twitter screenname property, used for Twitter sections, allow to diplay 
        /// timeline for user, @reply etc
        /// </summary>
        public const string ScreenNameProperty = "_screenname";
        /// <summary>
        /// not used
        /// </summary>
        public const string PinProperty = "_pin";
        /// <summary>
        /// Facebook account, used by Facebook widget section
        /// </summary>
        public const string AccountProperty = "_account";
        /// <summary>
        /// Facebook password , used by Facebook widget section
        /// </summary>
        public const string PasswordProperty = "_password";
        /// <summary>
        /// Twitter authentication screen name, used by twitter section to display twitter authenticated
        /// authatication timeline
        /// </summary>
        public const string AuthenticateProperty = "_auth";
        /// <summary>
        /// Data source local xslt, only string value is processed. Allows to change the visibility
        /// of the specified source.
        /// </summary>
        public const string XsltProperty = "_xslt";
        /// <summary>
        /// Global xslt. Allows to change the visibillity of the full style. It is common for all section
        /// </summary>
        public const string GlobalXsltProperty = "_globalxslt";
        /// <summary>
        /// Global css, allows to change the layout of the whole widget view.
        /// </summary>
        public const string GlobalCssProperty = "_globalcss";
        /// <summary>
        /// Maximum display count. To change it to the MaxDisplayCount of twitter source add the "m"
        /// in the source _XSLT field (click to twitter source toolbar button "Edit Source XSL")
        /// </summary>
        public const string MaxDisplayCountProperty = "MaxDisplayCount";
        /// <summary>
        /// Xml serialized l FeedDataSources object
        /// </summary>
        public const string FeedDataSourcesProperty = "FeedDataSources";
        #endregion
        #region ConfigurationParams

        /// <summary>
        /// Local web part xsl, not the source xsl
        /// </summary>
        public const string ConfigXslProperty = "ConfigXsl";
        /// <summary>
        /// Local widget css, changes the twitter CSS look
        /// </summary>
        public const string ConfigCssProperty = "ConfigCss";
        /// <summary>
        /// Twitter consumer key. If this key will be changed you need to change it to the all
        /// the widget in the SharePoint, if not change the setting in the toolbar
        /// </summary>
        public const string ConsumerKey = "YOUR_TWITTER_CONSUMER_KEY";
        /// <summary>
        /// Consumer secret
        /// </summary>
        public const string ConsumerSecret = "YOUR_TWITTER_CONSUMER_SECRET";
        /// <summary>
        /// Twitter user token, is this field is empty the user is not authenticated
        /// this field is cleared if if user unauthenticates widget in the configuration toolbar
        /// </summary>
        public const string TokenProperty = "_Token";
        /// <summary>
        /// Twitter user secret
        /// </summary>
        public const string TokenSecretProperty = "_TokenSecret";
        #endregion

        #region ValueParams
        /// <summary>
        /// Boolean param that allow to delete data source. Used from X button click control 
        /// to configure deletion visibility
        /// </summary>
        public const string AllowDeleteProperty = "delete";
        #endregion
    }
}

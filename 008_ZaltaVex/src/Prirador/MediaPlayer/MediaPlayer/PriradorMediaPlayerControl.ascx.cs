/*
 * Renders a jPlayer media playlist for one web part during PreRender. The output is one of three
 * things. It shows a notice when the web application's browser file handling is not Permissive. It
 * shows a tool pane prompt when no Config has been set. Otherwise it registers CSS and script
 * includes and builds one inline script. That script creates a jPlayerPlaylist from the element
 * IDs, an array of entries read from the configured list, and an options object built from the
 * Settings flags. The hosting part must set Config and WebPart before this runs.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using System.IO;
using System.Text;

namespace Prirador.MediaPlayer.MediaPlayer
{
    public class PriradorMediaPlayerControl : System.Web.UI.UserControl
    {
        /// <summary>
        /// Bound to server elements of the same ID in the ascx. jplayerContainer is the CSS
        /// ancestor for the player and also the element that the notices replace.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlGenericControl jplayerContainer;
        protected System.Web.UI.HtmlControls.HtmlGenericControl jpPlayer;

        #region public section

        public Settings Config { get; set; }
        public Prirador.MediaPlayer.MediaPlayer.MediaPlayer WebPart { get; set; }
        #endregion

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Unless browser file handling is Permissive, the player is replaced by a notice linking to
            // Central Administration's general settings for this web application.
            if (SPContext.Current.Site.WebApplication.BrowserFileHandling != SPBrowserFileHandling.Permissive)
            {
                jplayerContainer.Controls.Clear();
                // Points to the general settings page in Central Administration, using its Default
                // zone address and this web application's Id.
                string wpSettingsUrl = SPAdministrationWebApplication.Local.GetResponseUri(SPUrlZone.Default).AbsoluteUri + "_admin/vsgeneralsettings.aspx?type=gen&WebApplicationId=" + SPContext.Current.Site.WebApplication.Id;
                jplayerContainer.Controls.Add(new LiteralControl("<div class=\"UserGeneric\">Please to enable Flash Content. In <a href = \"" + wpSettingsUrl + "\"> web application settings </a> Browser File Handling to permissive.<p/></div>"));
            }
            else if (Config == null)
            {
                jplayerContainer.Controls.Clear();
                // Reads WebPart.ID, so WebPart must be set. The link opens SharePoint's tool pane
                // for this part.
                jplayerContainer.Controls.Add(new LiteralControl("<div class=\"UserGeneric\">To link to an media libray, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + WebPart.ID + "');\">open the tool pane</a> and then then select libary.<p/></div>"));
            }
            else
            {
                // The CSS and script includes are registered only when a player is actually
                // rendered.
                RegClientScript();

                StringBuilder jsSB = new StringBuilder();

                // Everything runs inside a jQuery ready handler. The handler's closing braces are
                // appended at the very end.
                jsSB.Append("$(document).ready(function () {");

                #region Jplayer div selectors
                // Doubled braces are literal braces in AppendFormat. ClientID gives the rendered
                // element IDs for the jPlayer selectors.
                jsSB.AppendFormat(
                @"var myPlayList = new jPlayerPlaylist({{
                    jPlayer: '#{0}',
                    cssSelectorAncestor: '#{1}'
                    }},",
                 jpPlayer.ClientID, jplayerContainer.ClientID);
                #endregion

                #region Playlist
                // With no SourceListId, the playlist array is left out, and the options object
                // follows the selector object directly.
                if (!string.IsNullOrEmpty(Config.SourceListId))
                {
                    jsSB.Append("[");
                    string freeAttr = Config.Free ? "free:'true'," : string.Empty;
                    var splst = SPContext.Current.Web.Lists.GetList(new Guid(Config.SourceListId), false);
                    var query = new SPQuery();
                    // RecursiveAll returns items from every folder level, so media in subfolders
                    // is included.
                    query.ViewAttributes = "Scope='RecursiveAll'";
                    var items = splst.GetItems(query);
                    StringBuilder elsSB = new StringBuilder();
                    foreach (SPListItem item in items)
                    {
                        // Items with no file behind them are skipped.
                        if (item.File != null)
                        {
                            var file = item.File;
                            var extention = new FileInfo(file.Name).Extension.TrimStart('.');
                            // Example: for "song.mp3" the extension is "mp3". TrimEnd removes
                            // trailing 'm', 'p' and '3' characters, giving "song.", and the '.'
                            // trim then gives "song".
                            var filenameWithoutExt = new FileInfo(file.Name).Name.TrimEnd(extention.ToCharArray()).TrimEnd('.');

                            // The extension is compared case-insensitively, so "MP3" also matches.
                            // The lowercased extension also becomes the jPlayer media key, for example
                            // mp3:'url'.
                            if (IsVideoSupported(extention))
                            {
                                // The poster is always emitted as an empty string.
                                var posterUrl = string.Empty;
                                // Each entry looks like {title: 'song', free:'true', mp3:'full
                                // URL', poster: '' }, and each is followed by a comma.
                                elsSB.AppendFormat("{{" +
                                    "title: '{0}'," +
                                    "{1}" +
                                    "{2}:'{3}'," +
                                    "poster: '{4}' }},",
                                    EscapeJsString(filenameWithoutExt),
                                    freeAttr,
                                    extention.ToLowerInvariant(),
                                    EscapeJsString(SPContext.Current.Site.MakeFullUrl(file.ServerRelativeUrl)),
                                    posterUrl);
                            }
                        }
                    }

                    jsSB.Append(elsSB);
                    // The last entry's trailing comma is removed so the array ends cleanly. When
                    // no file matched, an empty [] is emitted.
                    if (!string.IsNullOrEmpty(elsSB.ToString()))
                    {
                        jsSB.Remove(jsSB.Length - 1, 1);
                    }
                    else
                    {
                        // The red notice is added to this control, not to jplayerContainer, so it
                        // sits alongside the player.
                        this.Controls.Add(new LiteralControl("<div style = 'color: red;'>Media elemets not found!</div>"));
                    }
                    jsSB.Append("],");
                }

                #endregion

                #region Jplayer options
                // If left empty, these produce noFullScreen: {  } and noVolume: {  }, which are
                // empty objects.
                string hideFullScreen = string.Empty;
                string hideVolume = string.Empty;

                if (Config.NoFullSize)
                {
                    // A map of user-agent regexes for jPlayer's noFullScreen option. The volume
                    // option below uses the same list.
                    hideFullScreen = "  msie: /msie/,\r\n                                            ipad: /ipad/,\r\n                                            iphone: /iphone/,\r\n                                            ipod: /ipod/,\r\n                                            android_pad: /android(?!.*?mobile)/,\r\n                                            android_phone: /android.*?mobile/,\r\n                                            blackberry: /blackberry/,\r\n                                            windows_ce: /windows ce/,\r\n                                            webos: /webos/,\r\n                                            playbook: /playbook/,\r\n                                            firefox: /firefox/";
                }
                if (Config.NoVolume)
                {
                    hideVolume = @"msie: /msie/,
                                ipad: /ipad/,
                                iphone: /iphone/,
                                ipod: /ipod/,
                                android_pad: /android(?!.*?mobile)/,
                                android_phone: /android.*?mobile/,
                                blackberry: /blackberry/,
                                windows_ce: /windows ce/,
                                webos: /webos/,
                                playbook: /playbook/,
                                firefox: /firefox/";
                }

                // Booleans print as "True"/"False", so ToLower turns them into the JavaScript
                // literals true/false.
                jsSB.AppendFormat( 
                @"{{
                    playlistOptions:{{ enableRemoveControls: {0} }}, 
                    autohide: {{ restored:{1}, full: {2} }},
                    noFullScreen: {{ {3} }},
                    noVolume: {{ {4} }},",
                    (Config.RemoveControl).ToString().ToLower(), 	// {0}
                    (Config.AutoHideRestored).ToString().ToLower(),        // {1}  
                    (Config.AutoHideFull).ToString().ToLower(),            // {2}
                    hideFullScreen,                                     //{3}
                    hideVolume                                          //{4}
                 );
 

                #region Size player
                    // Settings defaults to "Medium". Any other value, including null, emits no
                    // size option.
                    switch (Config.Size)
                    {
                        case "Large":
                            jsSB.Append("size:{width: '640px', height: '360px', cssClass:'jp-video-360p'},");
                            break;
                        case "Medium":
                            jsSB.Append("size:{width: '480px', height: '270px', cssClass:'jp-video-270p'},");
                            break;
                        case "Small":
                            jsSB.Append("size:{width: '320px', height: '180px', cssClass:'jp-video-180p'},");
                            break;
                        default:
                            break;
                    }
                #endregion

                var flashPath = ResolveClientUrl("/_layouts/Prirador.MediaPlayer/Jplayer.swf");
                // Closes the options object, then the jPlayerPlaylist call, then the ready
                // handler. The doubled braces become "});" twice.
                jsSB.AppendFormat(@"supplied: 'm4v,mp3,flv, m4a',
                            swfPath:'{0}',
                            solution: 'html,flash'
                            }});
                            }});", flashPath);
          
                // The key includes the part's ID so each player on a page registers its own block.
                // Passing true wraps the block in script tags.
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(this.Page, this.GetType(), "Prirador.MediaPlayer" + WebPart.ID, jsSB.ToString(), true);


                #endregion

            }
        }
        #region Methods section

        /// <summary>
        /// The includes are keyed by file name, so several players on one page register each file
        /// once. The order is jQuery first, then jPlayer, then the playlist add-on.
        /// </summary>
        private void RegClientScript()
        {
            CssRegistration.Register(this.ResolveClientUrl("/_layouts/Prirador.MediaPlayer/skin/jplayer.blue.monday.css"));

            System.Web.UI.ScriptManager.RegisterClientScriptInclude(this.Page, this.GetType(), "jquery.min.js", this.ResolveClientUrl("/_layouts/Prirador.MediaPlayer/jquery.min.js"));
            System.Web.UI.ScriptManager.RegisterClientScriptInclude(this.Page, this.GetType(), "jquery.jplayer.js", this.ResolveClientUrl("/_layouts/Prirador.MediaPlayer/jquery.jplayer.js"));
            System.Web.UI.ScriptManager.RegisterClientScriptInclude(this.Page, this.GetType(), "jplayer.playlist.js", this.ResolveClientUrl("/_layouts/Prirador.MediaPlayer/jplayer.playlist.js"));
        }


        /// <summary>
        /// Case-insensitive match against the four formats that the options' supplied setting
        /// lists.
        /// </summary>
        private bool IsVideoSupported(string extention)
        {
            string[] SupportFormats = new string[] { "flv", "mp3", "m4v", "m4a" };
            foreach (var item in SupportFormats)
            {
                if (string.Equals(item, extention, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Backslashes are escaped before quotes so that the backslash added for a quote is not
        /// doubled. Example: O'Brien becomes O\'Brien, which is safe inside a single-quoted
        /// JavaScript string.
        /// </summary>
        private static string EscapeJsString(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }



    }//EOF

    #endregion

}

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Prirador.MediaPlayer;
using Prirador.MediaPlayer.MediaPlayer;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.MediaPlayer.Tests
{
    /// <summary>
    /// The Media Player's jobs on the host's farm. The licence check refuses here, so the player's and the editor's
    /// tests begin behind it, on the controls their markup declares.
    /// </summary>
    public class MediaPlayerTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>The host's farm with a Media library, and a page of a request to the web part page.</summary>
        private static Page Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/WebPartPage.aspx", ""), new HttpResponse(new StringWriter()));
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            // The player needs Permissive browser file handling; under Strict it shows a notice instead.
            HostRuntime.Site.WebApplication.BrowserFileHandling = SPBrowserFileHandling.Permissive;
            var page = new Page { AppRelativeVirtualPath = "~/WebPartPage.aspx", EnableEventValidation = false };
            typeof(Page).GetField("_context", Members).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", Members).SetValue(page, HttpContext.Current.Request);
            typeof(Page).GetField("_response", Members).SetValue(page, HttpContext.Current.Response);
            return page;
        }

        private static SPList Media()
        {
            var web = HostRuntime.Site.RootWeb;
            var list = web.Lists[web.Lists.Add("Media", "", SPListTemplateType.DocumentLibrary)];
            foreach (var name in new[] { "a.mp3", "b.m4v", "c.txt" })
                list.RootFolder.Files.Add(name, new byte[] { 1 }, true);
            return list;
        }

        /// <summary>Gives a control the child controls its markup declares: each control field, by the field's name.</summary>
        private static T Declare<T>(T control) where T : Control
        {
            for (var type = control.GetType(); type.Assembly != typeof(Control).Assembly; type = type.BaseType)
                foreach (var field in type.GetFields(Members | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && !f.Name.StartsWith("<")))
                {
                    var child = field.FieldType == typeof(HtmlGenericControl) ? new HtmlGenericControl("div") : (Control)Activator.CreateInstance(field.FieldType);
                    child.ID = field.Name;
                    field.SetValue(control, child);
                    control.Controls.Add(child);
                }
            return control;
        }

        private class Player : PriradorMediaPlayerControl
        {
            public void PreRender() { OnPreRender(EventArgs.Empty); }
        }

        /// <summary>The player as the web part loads it past its licence check; returns its content and the script blocks it registered.</summary>
        private static string Play(Page page, Settings config)
        {
            var scripts = new ScriptManager { ID = "ScriptManager" };
            page.Controls.Add(scripts);
            typeof(ScriptManager).GetMethod("OnInit", Members).Invoke(scripts, new object[] { EventArgs.Empty });
            var part = new MediaPlayer.MediaPlayer { ID = "WebPart1", Config = config };
            var player = Declare(new Player { WebPart = part, Config = part.Config });
            page.Controls.Add(player);
            player.PreRender();
            var writer = new StringWriter();
            player.RenderControl(new HtmlTextWriter(writer));
            return writer + string.Concat(scripts.GetRegisteredClientScriptBlocks().Select(s => s.Script));
        }

        [Fact]
        public void PlaylistHoldsTheLibrarysMediaFilesOnly()
        {
            var page = Start();
            var list = Media();
            var html = Play(page, new Settings { SourceListId = list.ID.ToString(), Size = "Large" });
            Assert.Contains("new jPlayerPlaylist(", html);
            Assert.Contains("title: 'a',mp3:'http://127.0.0.1:8080/Media/a.mp3'", html);
            Assert.Contains("title: 'b',m4v:'http://127.0.0.1:8080/Media/b.m4v'", html);
            Assert.DoesNotContain("title: 'c'", html);
            Assert.Contains("size:{width: '640px', height: '360px', cssClass:'jp-video-360p'}", html);
        }

        [Fact]
        public void WithoutALibraryThePlayerLinksToTheToolPane()
        {
            var html = Play(Start(), null);
            Assert.Contains("open the tool pane", html);
            Assert.DoesNotContain("jPlayerPlaylist", html);
        }

        [Fact]
        public void UnlicensedWebPartShowsTheExpiredBannerAndNoPlayer()
        {
            var page = Start();
            var part = new MediaPlayer.MediaPlayer { ID = "WebPart1" };
            page.Controls.Add(part);
            typeof(Control).GetMethod("EnsureChildControls", Members).Invoke(part, null);
            var notice = (HtmlGenericControl)part.Controls[0].Controls[0];
            Assert.Contains("Your License of Prirador Media Player is expired.", notice.InnerHtml);
            Assert.Equal(1, part.Controls.Count);
        }

        private class Editor : VisualEditor
        {
            public void Load() { OnLoad(EventArgs.Empty); }
            public void Choose(string listId, string size)
            {
                foreach (var value in new[] { "Large", "Medium", "Small" }) rdbListSize.Items.Add(value);
                ddlListSource.SelectedValue = listId;
                rdbListSize.SelectedValue = size;
            }
        }

        /// <summary>The part's editor part, with VisualEditor.ascx handed in as loaded (the editor part loads it with Page.LoadControl).</summary>
        private static EditorPart OpenEditor(Page page, MediaPlayer.MediaPlayer part, Editor editor)
        {
            page.Controls.Add(part);
            var editorPart = part.CreateEditorParts().Cast<EditorPart>().Single();
            HostEditing.Bind(editorPart, part);
            page.Controls.Add(editor);
            editorPart.GetType().GetField("tm", Members).SetValue(editorPart, editor);
            typeof(Control).GetProperty("ChildControlsCreated", Members).SetValue(editorPart, true);
            return editorPart;
        }

        [Fact]
        public void EditorApplyStoresTheLibraryAndSizeInConfig()
        {
            var page = Start();
            var list = Media();
            var part = new MediaPlayer.MediaPlayer { ID = "WebPart1" };
            var editor = Declare(new Editor());
            var editorPart = OpenEditor(page, part, editor);
            editorPart.SyncChanges();
            editor.Load();
            editor.Choose(list.ID.ToString(), "Large");
            editorPart.ApplyChanges();
            Assert.Equal(list.ID.ToString(), part.Config.SourceListId);
            Assert.Equal("Large", part.Config.Size);
        }

        [Fact]
        public void EditorOpenedOnASavedPartShowsItsSettings()
        {
            var page = Start();
            var list = Media();
            var part = new MediaPlayer.MediaPlayer { ID = "WebPart1", Config = new Settings { SourceListId = list.ID.ToString(), Size = "Small", Free = true } };
            var editor = Declare(new Editor());
            var editorPart = OpenEditor(page, part, editor);
            var sizes = (RadioButtonList)editor.FindControl("rdbListSize");
            foreach (var value in new[] { "Large", "Medium", "Small" }) sizes.Items.Add(new ListItem(value) { Selected = value == "Medium" });
            // As a page runs them: the loaded control's OnLoad, then the editor zone's SyncChanges at PreRender.
            editor.Load();
            editorPart.SyncChanges();
            Assert.Equal(list.ID.ToString(), ((DropDownList)editor.FindControl("ddlListSource")).SelectedValue);
            Assert.Equal("Small", sizes.SelectedValue);
            Assert.True(((CheckBox)editor.FindControl("chbFree")).Checked);
        }
    }
}

/*
 * Runs the Thumbnail View's settings page, library button and image page on an in-process host
 * farm, with no markup parsed and no HTTP pipeline. Each test first calls Start, which boots the
 * host and points the static HttpContext.Current and SPContext.Current at a request about the
 * Pictures library. OnPage then ties a page object to that request and gives it a control for
 * every control field its type declares. Settings saved through SettingsPage are read back with
 * SettingsStore's LoadSettings by reflection, and the button test reads a save made earlier in the
 * same test. Because every test replaces the same static contexts, the tests in this assembly run
 * one at a time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.ImageGallery;
using Prirador.ImageGallery.Layouts.Prirador.ImageGallery;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.ImageGallery.Tests
{
    /// <summary>
    /// The Thumbnail View's jobs on the host's farm, on a picture library. The licence check refuses here, so the
    /// button's and the settings page's tests begin behind it (the page on the controls its markup declares).
    /// </summary>
    public class ImageGalleryTests
    {
        /// <summary>
        /// The Host folder four directories above the test binaries' base directory, used by Start
        /// as the farm root and by Worker as the physical application path.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        /// <summary>
        /// Static, instance, public and non-public together, so one set finds Page's private
        /// fields, SettingsStore's static LoadSettings and the protected control fields of derived
        /// pages.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Looked up by full name in the assembly that defines VLicense and used only through
        /// reflection; Assembly.GetType returns null for an absent name, and Settings would then
        /// throw NullReferenceException.
        /// </summary>
        private static readonly Type Store = typeof(VLicense).Assembly.GetType("Prirador.ImageGallery.SettingsStore");

        /// <summary>The host's farm with a Pictures library, and a request to a gallery page about it (?List=).</summary>
        private static SPList Start(string page, string query = "")
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // Gives System.Web the application's virtual root and physical directory, which it
            // would otherwise take from a hosting environment; the trailing separator marks the
            // physical path as a directory.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            var list = web.Lists["Pictures"];
            // The caller's query gets "&List=" and the library's ID appended; with the default
            // empty query the string starts with "&", so "&List={id}" carries one empty pair and
            // then the List parameter.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/15/Prirador.ImageGallery/" + page, query + "&List=" + list.ID), new HttpResponse(new StringWriter()));
            // The context carries the Pictures list itself as well as the site and web.
            SPContext.Current = new SPContext(HostRuntime.Site, web) { List = list };
            return list;
        }

        /// <summary>A page of the current request, holding a control for each control field its code-behind declares.</summary>
        private static T OnPage<T>(T page) where T : Page
        {
            page.EnableEventValidation = false;
            // For the settings page this gives
            // "~/_layouts/15/Prirador.ImageGallery/ImageGallerySettings.aspx", so the page's
            // location matches the request URL.
            page.AppRelativeVirtualPath = "~" + HttpContext.Current.Request.Url.AbsolutePath;
            // These private fields are what Page.Context, Request and Response return; GetField
            // returns null if a name is absent, and SetValue would then throw.
            typeof(Page).GetField("_context", Members).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", Members).SetValue(page, HttpContext.Current.Request);
            typeof(Page).GetField("_response", Members).SetValue(page, HttpContext.Current.Response);
            // Walks from the concrete type up to, but not including, Page, and DeclaredOnly keeps
            // each field to the level that declares it; for SettingsPage the walk visits
            // SettingsPage and then ImageGallerySettings, whose fields include tbxThumbWidth and
            // btnSave.
            for (var type = page.GetType(); type != typeof(Page); type = type.BaseType)
                foreach (var field in type.GetFields(Members | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                {
                    // Each control comes from its parameterless constructor; a control type
                    // without one makes CreateInstance throw.
                    var control = (Control)Activator.CreateInstance(field.FieldType);
                    // The ID is the field's name, as markup would give it, and adding the control
                    // to the page puts it in the tree that init, events and rendering walk.
                    control.ID = field.Name;
                    field.SetValue(page, control);
                    page.Controls.Add(control);
                }
            return page;
        }

        private static object Settings(SPList list)
        {
            // The IDs go in as site, web, list; the returned object's properties are read by name
            // through Get.
            return Store.GetMethod("LoadSettings", Members).Invoke(null, new object[] { HostRuntime.Site.ID, list.ParentWeb.ID, list.ID });
        }

        /// <summary>
        /// Returns the value boxed, so an assertion against 100.0 holds only when the property
        /// really is a double with that value; a boxed int 100 would not equal it.
        /// </summary>
        private static object Get(object target, string name) { return target.GetType().GetProperty(name).GetValue(target); }

        private class SettingsPage : ImageGallerySettings
        {
            public void Init() { OnInit(EventArgs.Empty); }
            public void Load() { OnLoad(EventArgs.Empty); }
            public void Save(string width, string height, bool thumbnails)
            {
                tbxThumbWidth.Text = width;
                tbxThumbHeight.Text = height;
                cbShowThumbnails.Checked = thumbnails;
                // The enable box is always ticked; raising the postback event on btnSave then runs
                // its click handling with the values just set.
                cbIsEnable.Checked = true;
                ((IPostBackEventHandler)btnSave).RaisePostBackEvent("");
            }
            public PlaceHolder License { get { return phLicense; } }
            public string Width { get { return tbxThumbWidth.Text; } }
        }

        [Fact]
        public void SettingsSaveStoresTheSizesAndReturnsToTheListSettings()
        {
            var list = Start("ImageGallerySettings.aspx");
            var page = OnPage(new SettingsPage());
            page.Init();
            page.Save("100", "120", true);
            var settings = Settings(list);
            Assert.Equal(100.0, Get(settings, "ThumbWidth"));
            Assert.Equal(120.0, Get(settings, "ThumbHeight"));
            // Save ends in a redirect to the list's settings page; the List parameter is the
            // URL-encoded list ID.
            Assert.Contains("/_layouts/15/listedit.aspx?List=" + HttpUtility.UrlEncode(list.ID.ToString()), HttpContext.Current.Response.RedirectLocation);
        }

        [Fact]
        public void UnlicensedSettingsPageShowsItsBannerAndLoadsNothing()
        {
            Start("ImageGallerySettings.aspx");
            var page = OnPage(new SettingsPage());
            page.Init();
            // Load runs after Init, with the licence refused; the banner is the first child of
            // phLicense, and the empty width box shows that no saved settings reached the
            // controls.
            page.Load();
            Assert.Contains("Your License of Prirador Thumbnail View is expired.", ((HtmlGenericControl)page.License.Controls[0]).InnerHtml);
            Assert.Equal("", page.Width);
        }

        /// <summary>The button in a library page's head; returns the page's script blocks as rendered.</summary>
        private static string Button(bool licensed)
        {
            // A bare Page declares no control fields, so OnPage only ties it to the request.
            var page = OnPage(new Page());
            // The button sits in a form because the script blocks a page registers are written out
            // inside its form, so rendering the form alone returns them.
            var form = new HtmlForm { ID = "aspnetForm" };
            page.Controls.Add(form);
            var button = new ViewImageGalleryBtn();
            form.Controls.Add(button);
            // The licensed path calls the private RegisterGallery directly, skipping the licence
            // check; the unlicensed path goes through EnsureChildControls and CreateChildControls,
            // where the refused check runs.
            if (licensed) typeof(ViewImageGalleryBtn).GetMethod("RegisterGallery", Members).Invoke(button, null);
            else typeof(Control).GetMethod("EnsureChildControls", Members).Invoke(button, null);
            var writer = new StringWriter();
            form.RenderControl(new HtmlTextWriter(writer));
            return writer.ToString();
        }

        [Fact]
        public void ButtonWritesTheThumbnailVariablesOfTheLibrary()
        {
            var list = Start("ListPage.aspx");
            // The settings for the same Pictures list are saved on this request first, so the
            // button below reads 80 by 60 with thumbnails on.
            var page = OnPage(new SettingsPage());
            page.Init();
            page.Save("80", "60", true);
            var html = Button(true);
            Assert.Contains("UseThumbnails = true; ThumbWidth = 80; ThumbHeight = 60;", html);
        }

        [Fact]
        public void UnlicensedButtonOnlyAlertsExpired()
        {
            Start("ListPage.aspx");
            var html = Button(false);
            Assert.Contains("alert('Your License of Prirador Thumbnail View is expired.');", html);
            // Together with the alert, this shows that the unlicensed button writes none of the
            // thumbnail variables.
            Assert.DoesNotContain("UseThumbnails", html);
        }

        /// <summary>A request whose response bytes are kept (ImgGen answers a PNG).</summary>
        private class Worker : System.Web.Hosting.SimpleWorkerRequest
        {
            /// <summary>
            /// Collects every chunk the response sends, in order, so the bytes can be decoded once
            /// the response is flushed.
            /// </summary>
            public readonly MemoryStream Body = new MemoryStream();
            /// <summary>
            /// The application is rooted at "/" on the Host folder, and the request is ImgGen.aspx
            /// with the given query string.
            /// </summary>
            public Worker(string query) : base("/", Path.GetFullPath(HostRoot), "_layouts/15/Prirador.ImageGallery/ImgGen.aspx", query, new StringWriter()) { }
            public override void SendResponseFromMemory(byte[] data, int length) { Body.Write(data, 0, length); }
        }

        [Fact]
        public void ImgGenAnswersAPngOfTheAskedSize()
        {
            var list = Start("ImgGen.aspx");
            using (var image = new Bitmap(200, 100))
            using (var png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                // The image is stored under the same relative path that the imgurl parameter names
                // below.
                list.RootFolder.Files.Add("Pictures/photo.png", png.ToArray(), true);
            }
            var page = new ImgGen();
            var worker = new Worker("imgurl=Pictures/photo.png&w=40&h=20&stretch=fill");
            // Replacing the context after Start routes the response through Worker; OnPage must
            // come after this so the page is tied to this context and not to Start's.
            HttpContext.Current = new HttpContext(worker);
            OnPage(page);
            typeof(ImgGen).GetMethod("Page_Load", Members).Invoke(page, new object[] { page, EventArgs.Empty });
            // Without the flush the buffered bytes might not have reached SendResponseFromMemory,
            // and Body could be empty or partial.
            HttpContext.Current.Response.Flush();
            using (var result = System.Drawing.Image.FromStream(new MemoryStream(worker.Body.ToArray())))
            {
                Assert.Equal(ImageFormat.Png.Guid, result.RawFormat.Guid);
                // The source is 200×100 and the request 40×20, both 2:1, so this size is expected
                // whether or not the stretch mode keeps the aspect.
                Assert.Equal(new Size(40, 20), result.Size);
            }
        }
    }
}

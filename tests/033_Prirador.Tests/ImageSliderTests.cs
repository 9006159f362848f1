/*
 * Tests for the image slider web part take two routes. Start brings up the in-process farm on the
 * host folder and sets process-wide context (AppDomain path data, SPContext.Current,
 * HttpContext.Current), so a web part built in code can render through Render, which reaches the
 * private RenderSlider by reflection. The page tests instead fetch and post the web part page
 * through HostSite and read back the HTML. Because that context is static and shared, the assembly
 * attribute turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.Licensing.Registration;
using Prirador.SharePoint.ImageSlider.EnginesProperties;
using Prirador.SharePoint.ImageSlider.EnginesProperties.YahooStyle;
using Prirador.SharePoint.ImageSlider.Features.ImageSlider.Reg.Feature;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.ImageSlider.Tests
{
    /// <summary>
    /// The Image Slider's jobs. The web part's slider is behind the licence check (which refuses here), so its test
    /// begins behind it on the in-process farm; the tool parts run from the host's web part page in edit mode.
    /// </summary>
    public class ImageSliderTests
    {
        /// <summary>
        /// The type parameter is the web part's assembly-qualified name with the comma and space
        /// URL-encoded. edit=1 opens the page in edit mode so the tool parts render, and the banner
        /// test strips it to get the plain view.
        /// </summary>
        private const string Edit = "/WebPartPage.aspx?type=Prirador.SharePoint.ImageSlider.ImageSliderWebPart%2c+Prirador.SharePoint.ImageSlider&edit=1";

        /// <summary>The farm on the test's host folder, a request for the web part page, and the seeded Pictures library.</summary>
        private static SPList Start()
        {
            // Prepare gives the host folder, and the runtime must be started on it before
            // HostRuntime.Site is read below.
            var root = HostSite.Prepare();
            HostRuntime.Start(root, "http://127.0.0.1:8080");
            // These AppDomain entries give the application's virtual root and its physical folder,
            // with a trailing separator on the folder, to code that asks the runtime for them.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", root + Path.DirectorySeparatorChar);
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            // A current request for the web part page, with a response writing into a
            // StringWriter, so that code reading HttpContext.Current during rendering finds one.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/WebPartPage.aspx", ""), new HttpResponse(new StringWriter()));
            // The Pictures list is looked up by title in the root web, and the tests add their
            // files to its root folder.
            return HostRuntime.Site.RootWeb.Lists["Pictures"];
        }

        private static string Render(ImageSliderWebPart part)
        {
            // RenderSlider takes no arguments, hence the null argument array. An exception it
            // throws arrives wrapped in TargetInvocationException, and a missing method gives a
            // null MethodInfo and so a NullReferenceException.
            return (string)typeof(ImageSliderWebPart).GetMethod("RenderSlider", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(part, null);
        }

        [Fact]
        public void WebPartShowsTheLibrarysImages()
        {
            var pictures = Start();
            // Four one-byte files, overwriting any file of the same name; the *.jpg mask below
            // must keep the three images and drop notes.txt.
            foreach (var name in new[] { "a.jpg", "b.jpg", "c.jpg", "notes.txt" })
                pictures.RootFolder.Files.Add(name, new byte[] { 1 }, true);
            // LibrarySource holds the list's ID as a GUID string, and UrlField "[File URL]" makes
            // each image link to its own file, as the href check on b.jpg shows.
            var part = new ImageSliderWebPart { ID = "WebPart1", LibrarySource = pictures.ID.ToString(), ItemsMask = "*.jpg", IsValuesSet = true, UrlField = "[File URL]" };
            var html = Render(part);
            // Three img tags, for a.jpg, b.jpg and c.jpg, with notes.txt filtered out by the mask.
            Assert.Equal(3, Regex.Matches(html, "<img ").Count);
            Assert.Contains("href='/Pictures/b.jpg'", html);
            // EngineName is left unset here, and the expected script call is the one with a random
            // effect.
            Assert.Contains("nivoSlider({effect:'random'", html);
        }

        [Fact]
        public void EngineSettingsGiveTheEnginesMarkup()
        {
            var pictures = Start();
            pictures.RootFolder.Files.Add("a.jpg", new byte[] { 1 }, true);
            // EngineProperties holds the engine's settings as the string PropToString makes of a
            // property object, so the interval set on the object must come out unchanged in the
            // script.
            var part = new ImageSliderWebPart { ID = "WebPart1", LibrarySource = pictures.ID.ToString(), IsValuesSet = true, EngineName = EngineTypeEnum.YahooStyle,
                                                EngineProperties = EngineProperties.PropToString(new YahooStyleProperty { Interval = 1234 }) };
            Assert.Contains("yahooSlider({interval:1234})", Render(part));
        }

        [Fact]
        public void ActivationRegistersTheProduct()
        {
            Start();
            // HostRuntime.Errors collects failures from the host's start-up, including feature
            // activation.
            Assert.Empty(HostRuntime.Errors);
            Assert.Contains(HostRuntime.Features, f => f.ReceiverType == typeof(ImageSliderRegEventReceiver) && HostRuntime.IsActivated(f));
            // The product is found by its solution package file name.
            Assert.Equal("Prirador Image Slider", new ProductRegistration().GetProduct("Prirador.SharePoint.ImageSlider.wsp").Name);
        }

        [Fact]
        public void UnlicensedWebPartShowsItsBanner()
        {
            // Removing &edit=1 requests the page in view mode, where the unlicensed web part must
            // show its expiry banner instead of slider script.
            var page = HostSite.Get(Edit.Replace("&edit=1", ""));
            Assert.Contains("Your License of Prirador Image Slider is expired", page);
            Assert.DoesNotContain("nivoSlider", page);
        }

        [Fact]
        public void DataSourceToolPartStoresLibraryAndMask()
        {
            var page = HostSite.Get(Edit);
            Assert.Contains(">Pictures</option>", page);
            // With a null third argument, the post carries the Apply button as a field pair. The
            // folder "\2020//May/" comes back as "2020/May": the leading backslash, the doubled
            // slash and the trailing slash are gone.
            page = HostSite.Post(Edit, page, null, "tbxItemMask", "*.png", "tbxLibFolder", "\\2020//May/", "Apply", "Apply");
            Assert.Contains("value=\"*.png\"", page);
            // A fresh GET shows the values were stored on the web part and are not only present in
            // the postback reply.
            page = HostSite.Get(Edit);
            Assert.Contains("value=\"*.png\"", page);
            Assert.Contains("value=\"2020/May\"", page);
            // The selected option's value is the library's 36-character GUID string.
            Assert.Matches("<option selected=\"selected\" value=\"[0-9a-f-]{36}\">Pictures</option>", page);
        }

        [Fact]
        public void EnginesToolPartStoresTheEngineAndItsSettings()
        {
            var page = HostSite.Get(Edit);
            // Choosing the engine first posts back through ddlEngineName, so the next post can
            // carry the chosen engine's own settings field.
            page = HostSite.Post(Edit, page, "ddlEngineName", "ddlEngineName", "YahooStyle");
            // The field name is the settings control's ID and the text box's ID joined by $.
            page = HostSite.Post(Edit, page, null, "engineSettingsYahooStyle$tbxInterval", "4321", "Apply", "Apply");
            page = HostSite.Get(Edit);
            Assert.Contains("<option selected=\"selected\" value=\"YahooStyle\">Yahoo style</option>", page);
            Assert.Contains("value=\"4321\"", page);
            // Posts the other engine choice, so the stored engine does not stay as the one this
            // test set.
            HostSite.Post(Edit, page, "ddlEngineName", "ddlEngineName", "NivoSliderStyle");
        }

        [Fact]
        public void ImageSizeToolPartStoresSizeModeAndColour()
        {
            var page = HostSite.Get(Edit);
            // "$ReSize" is the radio group's posted name and rbtnFit its value. tbRed, tbGreen and
            // tbBlue carry the colour as 10, 20 and 30.
            page = HostSite.Post(Edit, page, null, "tbxImageWidth", "800", "$ReSize", "rbtnFit", "tbRed", "10", "tbGreen", "20", "tbBlue", "30", "Apply", "Apply");
            page = HostSite.Get(Edit);
            Assert.Contains("value=\"800\"", page);
            // The radio counts as checked with its attributes in either order.
            Assert.Matches("value=\"rbtnFit\" checked=\"checked\"|checked=\"checked\" value=\"rbtnFit\"", page);
            Assert.Contains("value=\"30\"", page);
        }

        [Fact]
        public void AboutToolPartShowsProductAndVersion()
        {
            var page = HostSite.Get(Edit);
            Assert.Contains("Prirador Image Slider<br/>Assembly Version=", page);
            Assert.Contains("Product Version=", page);
        }
    }
}

/*
 * Runs the client's start-up. The constructor hooks Startup and an unhandled-exception handler
 * that shows the error in an ExceptionWindow and marks it handled, so it goes no further. At
 * start-up the thread culture, ClientViewSettings and a new MainPage are set from the init
 * parameters. Three of those parameters pass through Decode, and two of the decoded strings are
 * then read as JSON. The page becomes the root visual before ActivateAsync is called. The assembly
 * attributes open internal members such as Decode to the named assemblies, the test assembly among
 * them.
 */
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("042_PriradorSharePointResourceUtiliz.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Prirador.SharePoint.GanttView")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Prirador.SharePoint.FileUploader")]

namespace Prirador.SharePoint.ResourceUtilizationView
{
    using System;
    using System.Globalization;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using Prirador.SharePoint.ResourceUtilizationView.Controls;

    /// <summary>
    /// The XAP's entry, written from the initParams 041's web part writes (siteurl, listurl, listid,
    /// isPriradorTaskList, lcid, configs, viewConfigs, filters; the last three base64 UTF-8, the
    /// configs JSON) and what MainPage reads; 056's App is the shape.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            Startup += Application_Startup;
            DispatcherUnhandledException += (sender, e) =>
            {
                new ExceptionWindow { ErrorMessage = e.Exception.Message, DetailedInformation = e.Exception.ToString() }.Show();
                e.Handled = true;
            };
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            int lcid;
            // A missing or non-numeric lcid leaves the thread's culture as it was; a number that
            // parses sets the culture and the UI culture to the same value.
            if (int.TryParse(e.InitParams["lcid"], out lcid))
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(lcid);

            bool isPriradorTaskList;
            // TryParse takes "true" or "false" in any letter case; anything else, "1" included,
            // leaves the flag false.
            bool.TryParse(e.InitParams["isPriradorTaskList"], out isPriradorTaskList);
            ClientViewSettings.Initialize(e.InitParams["listid"]);

            var mainPage = new MainPage
            {
                SiteUrl = e.InitParams["siteurl"],
                ListUrl = e.InitParams["listurl"],
                ListId = e.InitParams["listid"],
                IsPriradorTaskList = isPriradorTaskList,
                DataSourceConfig = JsonHelper.FromJson<DataSourceConfig>(Decode(e.InitParams["configs"])),
                ViewConfig = JsonHelper.FromJson<ViewConfig>(Decode(e.InitParams["viewConfigs"])),
                Filters = Decode(e.InitParams["filters"])
            };
            this.RootVisual = mainPage;
            mainPage.ActivateAsync();
        }

        internal static string Decode(string base64)
        {
            // A null parameter becomes the empty string, which decodes to no bytes and so to "";
            // text that is not valid base64 throws FormatException here.
            byte[] bytes = Convert.FromBase64String(base64 ?? string.Empty);
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }
    }
}

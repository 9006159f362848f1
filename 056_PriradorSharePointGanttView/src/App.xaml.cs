/*
 * Boots the application: the constructor wires startup, exit and exception handlers, and startup
 * turns the host's init params into a configured MainPage. Order matters: culture first, then
 * settings decoded from Base64 JSON, then per-list client settings, then the first day of week,
 * and last the page is built, activated and shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Threading;
using Prirador.SharePoint.GanttView.Controls;
using System.Diagnostics;
using Prirador.SharePoint.GanttView.Helpers;

namespace Prirador.SharePoint.GanttView
{
    public partial class App : Application
    {
        public App()
        {
            // Dispatcher exceptions are rewrapped with Handled false, so a single handler serves
            // them.
            this.DispatcherUnhandledException += (sender, e) => this.Application_UnhandledException(sender, new ApplicationUnhandledExceptionEventArgs(e.Exception, false));
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.InitializeComponent();
        }
        /// <summary>
        /// Init params are read by key without checks, so a missing "lcid", "configs",
        /// "viewConfigs", "filters", "isPriradorTaskList", "listid", "siteurl" or "listurl" entry
        /// throws here.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            string lcid = e.InitParams["lcid"];
            InitCulture(lcid);


            // Keeps RootVisual non-null while the steps below run; MainPage replaces it at the
            // end.
            this.RootVisual = new Grid();

            DataSourceConfig configs = LoadSettings<DataSourceConfig>(e.InitParams["configs"]);
            ViewConfig viewConfigs = LoadSettings<ViewConfig>(e.InitParams["viewConfigs"]);
            string filters = LoadSettings<string>(e.InitParams["filters"]);

            bool isPriradorTaskList;
            // Text other than "true" or "false", in any letter case, yields false.
            if (!bool.TryParse(e.InitParams["isPriradorTaskList"], out isPriradorTaskList))
                isPriradorTaskList = false;
            

            // Client settings are keyed by list id plus config version, as "<listid>:<version>",
            // so a new version starts with fresh stored settings; configs must be non-null here.
            ClientConfig.Init(e.InitParams["listid"]+":"+configs.Version);

            // Must follow InitCulture, which replaces CurrentUICulture; the int maps onto
            // DayOfWeek, e.g. 1 gives Monday.
            Thread.CurrentThread.CurrentUICulture.DateTimeFormat.FirstDayOfWeek = (DayOfWeek)viewConfigs.FirstDayOfWeek;

            var mainPage = new MainPage
            {
                SiteUrl = e.InitParams["siteurl"],
                ListUrl = e.InitParams["listurl"],
                ListId = e.InitParams["listid"],
                IsPriradorTaskList = isPriradorTaskList,
                DataSourceConfig = configs,
                ViewConfig = viewConfigs,
                Filters = filters,
            };

            mainPage.Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.Name);
            
            mainPage.SetToolTipTask();
            
            mainPage.ActivateAsync();

            this.RootVisual = mainPage;
        }

        /// <summary>
        /// Base64 is decoded to UTF-8 text; for T string the text is returned as is, otherwise it
        /// is JSON-deserialized into T. Null or empty input yields default(T), which is null for
        /// class types.
        /// </summary>
        private static T LoadSettings<T>(string str)
        {
            if (string.IsNullOrEmpty(str))
                return default(T);
            byte[] bytes = Convert.FromBase64String(str);
            string text = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            if (typeof(T) == typeof(string))
                return (T)(object)text;
            return Json.JsonConvert.DeserializeObject<T>(text);
        }
        

        /// <summary>
        /// Maps a SharePoint LCID to a Windows culture name and applies it to both thread cultures;
        /// a non-numeric LCID, an empty mapping or a culture that cannot be created leaves them
        /// unchanged.
        /// </summary>
        private static void InitCulture(string lcid)
        {
            int LCID;
            if (int.TryParse(lcid, out LCID))
            {
                try
                {
                    var winCulture = SPCultureMapping.GetWindowsCulture(LCID);
                    if (!string.IsNullOrEmpty(winCulture))
                    {
                        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(winCulture);
                        Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(winCulture);
                    }
                }
                catch { } // LCID is not supported by UICulture
            }
        }

        private void Application_Exit(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Handled is set even with a debugger attached, so the application keeps running; only the
        /// window is skipped.
        /// </summary>
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                ExceptionWindow exceptionWindow = new ExceptionWindow();
                exceptionWindow.ErrorMessage = e.ExceptionObject.Message;
                exceptionWindow.DetailedInformation = e.ExceptionObject.ToString();
                exceptionWindow.Show();
            }
            e.Handled = true;
        }
    }
}

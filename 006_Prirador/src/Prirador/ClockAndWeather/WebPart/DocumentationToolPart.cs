/*
 * Builds an editor panel for the clock and weather web part that shows a user guide link and the
 * result of a version check. CreateChildControls lays out a two-row table. The first row holds a
 * link button that opens the guide on the client side. The second holds a div whose text depends
 * on an XML document fetched from a configured services address: its Version element is compared
 * with ClockAndWeatherWebPart.CurrentVersion, and the div reports a new version, the latest
 * version, or a failed connection. OnInit keeps a typed reference to the web part being edited.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.ClockAndWeather.ToolParts;

namespace Prirador.ClockAndWeather.WebPart
{
    // Joined to 005 as an editor part (005's web part gives editor parts, not tool parts).
    public class DocumentationToolPart : SPEditorPart
    {
        public DocumentationToolPart(string id, string title) : base(id, title)
        {
        }

        #region Private variables
        private ClockAndWeatherWebPart clockWeatherPart;
        private HtmlGenericControl newVersion;
        // The vendor's version XML is not called: the setting gives the stand-in's (stubs/WeatherServer).
        private static readonly string VersionUrl = (System.Configuration.ConfigurationManager.AppSettings["Prirador.ClockAndWeather.Services"] ?? "http://127.0.0.1:8092") + "/ClockAndWeather.xml";
        private LinkButton userGuide;
        #endregion

        protected override void OnInit(EventArgs e)
        {
            try
            {
                // WebPartToEdit must be a ClockAndWeatherWebPart. Any other type makes the cast
                // throw; the exception goes to SetErrorMessage and clockWeatherPart stays null.
                this.clockWeatherPart = (ClockAndWeatherWebPart)WebPartToEdit;
            }
            catch (Exception ex)
            {
                this.SetErrorMessage(ex, "OnInit");
            }
        }
        protected override void CreateChildControls()
        {
            try
            {
                CreateBaseControls();
                RestoreToolPartData();
            }
            catch (Exception ex)
            {
                this.SetErrorMessage(ex, "CreateChildControls");
            }
        }

        public override void SyncChanges()
        {
        }

        public override bool ApplyChanges()
        {
            try
            {
                this.SaveData();
            }
            catch (Exception ex)
            {
                this.SetErrorMessage(ex, "ApplyChanges");
            }
            // Returns true whether or not SaveData threw, because the exception is handled above.
            return true;
        }

        #region Private methods

        private void CreateBaseControls()
        {
            HtmlTable docTabel = new HtmlTable();

            #region User guide

            HtmlTableRow rowLink = new HtmlTableRow();

            HtmlTableCell cellLink = new HtmlTableCell();

            this.userGuide = new LinkButton();
            this.userGuide.ID = "userGuide";
            this.userGuide.Text = "User Guide for Clock&Weather Web Part";
            this.userGuide.Style.Add(HtmlTextWriterStyle.Color, "Red");
            // A click opens the guide in a new window without posting the page.
            this.userGuide.OnClientClick = "window.open('http://www.vendor.example/media/p/98.aspx', '_blank'); return false;";
            cellLink.Controls.Add(this.userGuide);
            rowLink.Cells.Add(cellLink);
            docTabel.Rows.Add(rowLink);

            #endregion

            #region CheckVarsion

            HtmlTableRow rowVarsion = new HtmlTableRow();

            HtmlTableCell cellVersion = new HtmlTableCell();

            newVersion = new HtmlGenericControl("div");

            try
            {
                System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();

                System.Xml.XmlReaderSettings readerSettings = new System.Xml.XmlReaderSettings();
                // With DTD processing prohibited, a document that contains a DTD makes the load
                // throw, and the catch below shows the connection message.
                readerSettings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                // VersionUrl is the Prirador.ClockAndWeather.Services app setting, or a default
                // address when that setting is absent, with /ClockAndWeather.xml appended. It is
                // static readonly, so it is read once, and a later change to the setting is not
                // seen until the application domain restarts.
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(VersionUrl, readerSettings))
                {
                    xmlDocument.Load(reader);
                }

                System.Xml.XmlNode xmlNodeVersion = xmlDocument.DocumentElement.SelectSingleNode("Version");
                System.Xml.XmlNode xmlNodeUrl = xmlDocument.DocumentElement.SelectSingleNode("NewVersionUrl");

                // If either element is missing, no branch writes to newVersion and the version row
                // renders an empty div.
                if (xmlNodeVersion != null && xmlNodeUrl != null)
                // Compare the published version with the version of the web part on the page
                {
                    // Compares exact strings, so "1.2" and "1.2.0" count as different, and any
                    // mismatch, older or newer, reports a new version.
                    if (xmlNodeVersion.InnerText != ClockAndWeatherWebPart.CurrentVersion)
                    {
                        Uri newVersionUri;
                        // The link is offered only for an absolute http or https address; anything
                        // else, such as a relative path, gets the message without a link.
                        if (Uri.TryCreate(xmlNodeUrl.InnerText.Trim(), UriKind.Absolute, out newVersionUri)
                            && (newVersionUri.Scheme == Uri.UriSchemeHttp || newVersionUri.Scheme == Uri.UriSchemeHttps))
                        {
                            // The address is attribute-encoded before going into the single-quoted
                            // href, so quote characters in the published value are encoded rather
                            // than ending the attribute.
                            newVersion.InnerHtml = string.Format("New version is available, you can download it from our <a href='{0}'>site.</a>", HttpUtility.HtmlAttributeEncode(newVersionUri.AbsoluteUri));
                        }
                        else
                        {
                            newVersion.InnerHtml = "New version is available.";
                        }
                    }
                    else
                    {
                        newVersion.InnerHtml = "You have the latest version installed.";
                    }
                }
            }

            catch (System.Exception)
            {
                // Every failure in the try block ends here, not only a network error: a malformed
                // document or a missing root element gives this same message.
                newVersion.InnerHtml = "Can’t connect to <a href='http://vendor.example/'>http://vendor.example/</a> in order to check your version";
            }

            cellVersion.Controls.Add(newVersion);
            rowVarsion.Cells.Add(cellVersion);

            docTabel.Rows.Add(rowVarsion);
            #endregion

            this.Controls.Add(docTabel);
        }

        private void SaveData()
        {
            string errorMessage = string.Empty;   
            string correctMessage = string.Empty;  

            
        }

        private void RestoreToolPartData()
        {
            
        }

        private void SetErrorMessage(Exception ex, string methodName)
        {
          
        }

        #endregion
    }
}

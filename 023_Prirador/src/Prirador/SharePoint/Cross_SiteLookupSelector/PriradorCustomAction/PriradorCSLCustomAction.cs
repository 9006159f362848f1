/*
 * Rewrites the list schema that list view web parts on the page use in database mode, for columns
 * whose type name starts with "PriradorLookupSelector". After every control's PreRender, an
 * instance that finds itself unmarked gathers itself and the web controls after it, marks them,
 * and visits each ListViewWebPart and XSLT list web part. Each such view column's schema node goes
 * to the ConfigureSchemaXml method of every DatabaseImpl on those controls. A changed schema is
 * written back into a private field of a ListViewWebPart or into the script literal of an XSLT
 * part.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Text;
using System.Linq;
using Prirador.SharePoint.Cross_SiteLookupSelector.Helpers;


namespace Prirador.SharePoint.Cross_SiteLookupSelector.PriradorCustomAction
{
    public class PriradorCSLCustomAction : WebControl
    {
        /// <summary>
        /// Created lazily by DatabaseImpl; the shared rewrite reaches it through reflection, since
        /// this control is itself in _webParts.
        /// </summary>
        private ColumnDatabaseImpl _databaseImpl;
        /// <summary>
        /// Holds this control and the web controls after it; filled in the PreRenderComplete
        /// handler and read by the schema rewrite, which must not run before it is set.
        /// </summary>
        private List<WebControl> _webParts;

        public ColumnDatabaseImpl DatabaseImpl
        {
            get
            {
                if (_databaseImpl == null)
                {
                    _databaseImpl = CreateDataBaseImpl();
                }
                return _databaseImpl;
            }
        }

        /// <summary>
        /// Always a CommonLookupDatabaseImpl, which maps selector columns to Lookup or LookupMulti.
        /// </summary>
        protected ColumnDatabaseImpl CreateDataBaseImpl()
        {
            return new CommonLookupDatabaseImpl();
        }

        protected override void OnInit(EventArgs e)
        {
            ErrorLogger.WriteEntry("Prirador Custom Action is enabled");

            base.OnInit(e);
            // The control carries no state of its own across postbacks; its work is redone on
            // every request.
            EnableViewState = false;
            // PreRenderComplete fires after every control on the page has finished PreRender, so
            // each web part's own PreRender has already run when it is walked.
            Page.PreRenderComplete += (sender, args) =>
            {
                TryCatch.Run(() =>
                {
                    ErrorLogger.WriteEntry("Prirador ca - IsConfiguredFieldSchemaXml is null or empty: " + string.IsNullOrEmpty(Attributes["IsConfiguredFieldSchemaXml"]));
                    // The attribute acts as a done marker: the first instance sets it on itself
                    // and every later sibling web control, so a later instance whose handler runs
                    // afterwards skips the whole pass.
                    if (string.IsNullOrEmpty(Attributes["IsConfiguredFieldSchemaXml"]))
                    {
                        // _webParts must be set here, before the ListView callbacks, because
                        // ManageListViewColumnsInDatabaseView reads it.
                        _webParts = GetCurrentWebPartZone();
                        for (int i = 0; i < _webParts.Count; i++)
                        {
                            _webParts[i].Attributes["IsConfiguredFieldSchemaXml"] = "true";
                        }

                        ListView.GoToAllListViewWebPart(Page, ManageListViewColumnsInDatabaseView);
                        ListView.GoToAllXsltListViewWebPart(Page, ManageXsltListViewColumnsInDatabaseView);
                    }
                });
                ErrorLogger.WriteEntry("Pre render complete");
            };
        }

        /// <summary>
        /// Manage Xslt ListView columns in database view
        /// </summary>
        /// <param name="xsltViewWebPart"></param>
        /// <param name="web"></param>
        /// <param name="list"></param>
        /// <param name="view"></param>
        private void ManageXsltListViewColumnsInDatabaseView(BaseXsltListWebPart xsltViewWebPart, SPWeb web, SPList list, SPView view)
        {
            ErrorLogger.WriteEntry("Prirador ca - ManageXsltListViewColumnsInDatabaseView");
            TryCatch.Run(() =>
            {
                // Only rewrites when the view, together with the request's query string, is in
                // database mode.
                if (ListView.IsInDatabaseMode(view, Page.Request.QueryString))
                {
                    List<Literal> literals = xsltViewWebPart.ChildControlsByType<Literal>();
                    ErrorLogger.WriteEntry("Prirador ca - ManageXsltListViewColumnsInDatabaseView childControlsByType.Count " + literals.Count);
                    for (int i = 0; i < literals.Count; i++)
                    {
                        Literal literal = literals[i];
                        if (literal != null)
                        {
                            string ctrl = literal.Text;
                            if (ctrl.Contains("<script>\nRenderActiveX("))
                            {
                                ErrorLogger.WriteEntry("Prirador ca - RenderActiveX");
                                int listSchemaStratIndex = ctrl.IndexOf("\\u003cparam name=\\u0022ListSchema\\u0022");
                                // A match at index 0 is not accepted; ControlName is then searched
                                // only after the ListSchema start, so the slice between the two is
                                // the whole ListSchema parameter.
                                if (0 < listSchemaStratIndex)
                                {
                                    int controlNameStartIndex = ctrl.IndexOf("\\u003cparam name=\\u0022ControlName\\u0022", listSchemaStratIndex);
                                    if (0 < controlNameStartIndex)
                                    {
                                        // The schema is rebuilt from the list itself in the
                                        // current UI culture, not parsed out of the script text.
                                        string xml = list.SchemaXmlInCurrentUICulture;

                                        XmlDocument xmlDocument = new XmlDocument();
                                        bool isChanged = ManageListViewColumnsInDatabaseView(xml, list, view, xmlDocument);
                                        if (isChanged)
                                        {
                                            StringBuilder text = new StringBuilder();

                                            // The new text is the part before ListSchema, a
                                            // freshly built ListSchema parameter, and everything
                                            // from ControlName on: for prefix P, old parameter S
                                            // and rest R, the result is P plus the new parameter
                                            // plus R.
                                            text.Append(ctrl.Substring(0, listSchemaStratIndex));

                                            StringBuilder listSchema = new StringBuilder();
                                            listSchema.Append("<param name=\"ListSchema\" value=\"");
                                            // The XML is HTML-encoded to sit in the value
                                            // attribute, then the whole parameter is escaped as an
                                            // ECMAScript string literal to match the escaped
                                            // script around it.
                                            listSchema.Append(SPHttpUtility.HtmlEncode(xmlDocument.OuterXml));
                                            listSchema.Append("\">");

                                            text.Append(SPHttpUtility.EcmaScriptStringLiteralEncode(listSchema.ToString()));

                                            text.Append(ctrl.Substring(controlNameStartIndex));

                                            literal.Text = text.ToString();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Manage ListView columns in database view
        /// </summary>
        /// <param name="listViewWebPart"></param>
        /// <param name="web"></param>
        /// <param name="list"></param>
        /// <param name="view"></param>
        private void ManageListViewColumnsInDatabaseView(ListViewWebPart listViewWebPart, SPWeb web, SPList list, SPView view)
        {

            ErrorLogger.WriteEntry("Prirador ca - ManageListViewColumnsInDatabaseView");
            TryCatch.Run(() =>
                {

                    ErrorLogger.WriteEntry("Prirador ca - ManageListViewColumnsInDatabaseView - ListView.IsInDatabaseMode(view, this.Page.Request.QueryString) || ListView.IsInDatabaseMode(webpart) is " + (ListView.IsInDatabaseMode(view, Page.Request.QueryString) || ListView.IsInDatabaseMode(listViewWebPart)));
                    // Either the view with the query string or the web part alone can put it in
                    // database mode.
                    if (ListView.IsInDatabaseMode(view, Page.Request.QueryString) || ListView.IsInDatabaseMode(listViewWebPart))
                    {
                        string xml = string.Empty;
                        FieldInfo listSchemaXmlFieldInfo = null;

                        // ListViewWebPart keeps its schema in a non-public field; if that field is
                        // absent, xml stays empty and the part is left alone.
                        TryCatch.RunWithoutException(() =>
                            {
                                listSchemaXmlFieldInfo = typeof(ListViewWebPart).GetField("listSchemaXML", BindingFlags.NonPublic | BindingFlags.Instance);
                                if (listSchemaXmlFieldInfo != null)
                                {
                                    xml = listSchemaXmlFieldInfo.GetValue(listViewWebPart) as string;
                                }
                            });

                        ErrorLogger.WriteEntry("Prirador ca - ManageListViewColumnsInDatabaseView - !string.IsNullOrEmpty(xml) is" + !string.IsNullOrEmpty(xml));
                        if (!string.IsNullOrEmpty(xml))
                        {
                            ErrorLogger.WriteEntry("Prirador ca - ManageListViewColumnsInDatabaseView - Is xml changed");
                            XmlDocument xmlDocument = new XmlDocument();
                            bool isChanged = ManageListViewColumnsInDatabaseView(xml, list, view, xmlDocument);

                            ErrorLogger.WriteEntry("Prirador ca - ManageListViewColumnsInDatabaseView - isChanged is" + isChanged);

                            if (isChanged)
                            {
                                ErrorLogger.WriteEntry("Prirador ca - ManageListViewColumnsInDatabaseView - Set InDatabaseMode ViewXml");

                                // listSchemaXmlFieldInfo is non-null here, since xml can only be
                                // non-empty after the field was found.
                                listSchemaXmlFieldInfo.SetValue(listViewWebPart, xmlDocument.OuterXml);
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// The match is on a type-name prefix, so any field type whose name starts with
        /// "PriradorLookupSelector" counts. A null type throws.
        /// </summary>
        protected virtual bool IsPriradorLookupField(string fieldType)
        {
            ErrorLogger.WriteEntry("IsPriradorLookupField" + fieldType.StartsWith("PriradorLookupSelector"));
            return fieldType.StartsWith("PriradorLookupSelector");
        }

        /// <summary>
        /// Loads xml into the caller's xmlDocument so the caller can read the rewritten OuterXml
        /// afterwards; returns true when any ConfigureSchemaXml call reports a change, false
        /// otherwise or if nothing matched.
        /// </summary>
        private bool ManageListViewColumnsInDatabaseView(string xml, SPList list, SPView view, XmlDocument xmlDocument)
        {
            bool isChanged = false;
            TryCatch.RunWithoutException(() =>
            {
                xmlDocument.LoadXml(xml);
                // Takes the first Fields element anywhere in the document; view columns are looked
                // up among its direct Field children.
                XmlNode xmlNode = xmlDocument.SelectSingleNode("//Fields");

                ErrorLogger.WriteEntry("prirador ca - view.ViewFields count: " + view.ViewFields.Count);
                // Only columns shown in the view are considered; a name with no Field node of that
                // name is skipped.
                foreach (string fieldName in view.ViewFields)
                {

                    XmlNode xmlNode2 = xmlNode.SelectSingleNode(string.Format("Field[@Name='{0}']", fieldName));
                    ErrorLogger.WriteEntry("prirador ca - xmlNode2 is null: " + (xmlNode2 == null));
                    if (xmlNode2 != null)
                    {
                        string fieldType = XMLUtility.GetNodeAttribute(xmlNode2, "Type");
                        if (IsPriradorLookupField(fieldType))
                        {
                            // The column must also exist on the list itself, since
                            // ConfigureSchemaXml receives the real SPField, fetched by internal
                            // name.
                            if (list.Fields.ContainsField(fieldName))
                            {
                                SPField field = list.Fields.GetFieldByInternalName(fieldName);

                                // Every control in _webParts that exposes a DatabaseImpl with a
                                // ConfigureSchemaXml method gets the same field and node, so
                                // several can edit one node in turn; this control is one of them.
                                for (int i = 0; i < _webParts.Count; i++)
                                {
                                    Control ctrl = _webParts[i];

                                    Type controlType = ctrl.GetType();
                                    PropertyInfo databaseImplPropertyInfo = controlType.GetProperty("DatabaseImpl");
                                    if (databaseImplPropertyInfo != null)
                                    {
                                        object databaseImplProperty = databaseImplPropertyInfo.GetValue(ctrl, null);
                                        if (databaseImplProperty != null)
                                        {
                                            MethodInfo configureSchemaXmlMethodInfo = databaseImplProperty.GetType().GetMethod("ConfigureSchemaXml");
                                            if (configureSchemaXmlMethodInfo != null)
                                            {
                                                object configureSchemaXmlResult = configureSchemaXmlMethodInfo.Invoke(databaseImplProperty, new object[] { field, xmlNode2 });
                                                // Any result other than a boolean true, including
                                                // null, leaves isChanged as it is; once true it
                                                // stays true.
                                                if (configureSchemaXmlResult != null && configureSchemaXmlResult is bool && (bool)configureSchemaXmlResult)
                                                {
                                                    isChanged = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
            });
            return isChanged;
        }

        /// <summary>
        /// Returns this control and every WebControl after it among the parent's children, in
        /// order; other controls are skipped, and if this control is not found the list is empty.
        /// </summary>
        private List<WebControl> GetCurrentWebPartZone()
        {
            List<WebControl> webParts = new List<WebControl>();

            ControlCollection controls = Parent.Controls;
            int indexOf = controls.IndexOf(this);
            if (-1 != indexOf)
            {
                for (int i = indexOf; i < controls.Count; i++)
                {
                    WebControl webPart = controls[i] as WebControl;
                    if (webPart != null)
                    {
                        webParts.Add(webPart);
                    }
                }
            }

            return webParts;
        }

        /// <summary>
        /// Column logic used by this control: it targets only PriradorLookupSelector fields and
        /// shows them as neither hidden nor read-only in database mode.
        /// </summary>
        public class CommonLookupDatabaseImpl : ColumnDatabaseImpl
        {
            protected internal override bool IsTargetCysaRixColumn(SPField field)
            {
                return field is PriradorLookupSelector;               
            }

            protected override bool IsHiddenInDatabase(SPField field)
            {
                return false;
            }

            protected override bool IsReadOnlyInDatabase(SPField field)
            {
                return false;
            }

            protected override string GetFieldTypeInDatabase(SPField field)
            {
                // The cast throws for any other field type, so callers must check
                // IsTargetCysaRixColumn first.
                PriradorLookupSelector cysaRixColumn = (PriradorLookupSelector)field;
                // A selector with AllowMultipleValues true reports "LookupMulti"; otherwise
                // "Lookup".
                if (!cysaRixColumn.AllowMultipleValues)
                {
                    return "Lookup";
                }
                else
                {
                    return "LookupMulti";
                }
            }
        }
    }
}

/*
 * Opens the SharePoint file behind a workflow item, parses it as an XML form, reads and changes
 * its fields by XPath and writes it back. The constructors only store the activation properties,
 * and ItemFile opens the site, web and file the first time it is needed. LoadForm must run before
 * any field access, because FormData, the form namespace and the namespace manager all come from
 * it. SaveForm writes FormData back through a check-out and check-in. The SharePoint objects and
 * the document are not serialized, so after deserialization the file is reopened on use and the
 * form must be loaded again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;

namespace Prirador.Sharepoint.Activities
{
  [Serializable]
  class IPAccessHelper : IDisposable
  {
    [NonSerialized]
    SPFile spFile;
    [NonSerialized]
    XmlNamespaceManager nsmgr;
    [NonSerialized]
    SPSite spSite;
    [NonSerialized]
    SPWeb spWeb;
    #region properties
    /// <summary>
    /// Set by LoadForm from the namespace URI of the root element, and null before that.
    /// </summary>
    private string _namespaceValue;
    public string FormNamespace
    {
      get { return _namespaceValue; }
    }
    [NonSerialized]
    public XmlDocument FormData;
    public SPWorkflowActivationProperties WorkflowProperties;
    public SPWeb ItemWeb
    {
      get
      {
        return ItemFile.Item.Web;
      }
    }
    public SPListItem ListItem
    {
      get
      {
        return ItemFile.Item;
      }
    }
    public SPFile ItemFile
    {
      get
      {
        // Disposes any earlier site and web before opening new ones, so only one pair is held at a
        // time; setting spFile to null forces this reopen.
        if (spFile == null)
        {
          ReleaseSite();
          spSite = new SPSite(this.WorkflowProperties.SiteId);
          spWeb = spSite.AllWebs[this.WorkflowProperties.WebId];
          spFile = spWeb.GetFile(this.WorkflowProperties.ItemUrl);
        }
        return spFile;
      }
    }
    public XmlNamespaceManager NamespaceManager
    {
      get
      {
        return GetNamespaceManager();
      }
    }
    #endregion properties

    #region ctors
    public IPAccessHelper(SPWorkflowActivationProperties workflowProperties)
    {
      this.WorkflowProperties = workflowProperties;
    }

    public IPAccessHelper(Microsoft.SharePoint.WorkflowActions.WorkflowContext vbWorkflowContext)
    {
      this.WorkflowProperties = GetWorkflowProperties(vbWorkflowContext);
    }
    #endregion ctors

    #region interface
    XmlNamespaceManager GetNamespaceManager()
    {
      if (nsmgr == null)
      {
        // Built once, against the name table of the FormData present at the first call, and binds
        // the prefix my to the form's root namespace so paths such as my:field resolve.
        nsmgr = new XmlNamespaceManager(this.FormData.NameTable);
        nsmgr.AddNamespace("my", FormNamespace);
      }
      return nsmgr;
    }

    public static readonly string IPDateTimeFormatString = "yyyy-MM-ddTHH:mm:ss";

    public bool LoadForm()
    {
      this.FormData = new XmlDocument();
      // Stops the parser from resolving external DTDs and entities.
      FormData.XmlResolver = null;
      using (var documentStream = this.ItemFile.OpenBinaryStream())
      {
        FormData.Load(documentStream);
      }
      // Save the namespace by parsing the form data.
      this._namespaceValue = FormData.DocumentElement.NamespaceURI;

      // Always true; a load failure comes out as an exception instead.
      return true;
    }

    public bool SaveForm()
    {
      MemoryStream updatedFormStream = new MemoryStream();
      XmlWriterSettings xmlSettings = new XmlWriterSettings();
      xmlSettings.Encoding = Encoding.UTF8;
      xmlSettings.Indent = true;
      // Newlines in text are written as character entities so they survive parsing again.
      xmlSettings.NewLineHandling = NewLineHandling.Entitize;

      XmlWriter xmlWriter = XmlWriter.Create(updatedFormStream, xmlSettings);
      this.FormData.Save(xmlWriter);
      // Rewinds the stream so SaveBinary reads the serialized form from its start.
      updatedFormStream.Position = 0;

      // Clear the cache just in case
      this.spFile = null;

      // Update the form with the new update version
      this.ItemFile.CheckOut();
      // CheckOut, SaveBinary and CheckIn all use the one SPFile fetched again after the cache was
      // cleared.
      this.ItemFile.SaveBinary(updatedFormStream);
      this.ItemFile.CheckIn(string.Empty);

      // Clear the cache again - data has changed during save
      this.spFile = null;

      return true;
    }

    public string GetFieldText(string xPath)
    {
      // SelectSingleNode returns null when nothing matches, so this method and the other field
      // methods throw NullReferenceException for a path that finds no node.
      System.Xml.XmlNode node = FormData.SelectSingleNode(xPath, this.NamespaceManager);
      return node.InnerText;
    }

    public string GetFieldXml( string xPath)
    {
      System.Xml.XmlNode node = FormData.SelectSingleNode(xPath, this.NamespaceManager);
      return node.InnerXml;
    }

    public void SetFieldXml( string xPath, string value )
    {
      System.Xml.XmlNode node = FormData.SelectSingleNode(xPath, this.NamespaceManager);
      node.InnerXml = value;
    }

    public void SetFieldValue( string xPath, string value )
    {
      System.Xml.XmlNode node = FormData.SelectSingleNode(xPath, this.NamespaceManager);
      // Writes value as plain text, so markup in it is escaped; SetFieldXml instead parses value
      // as an XML fragment and throws XmlException if it is malformed.
      node.CreateNavigator().SetValue(value);
    }

    #endregion Interface

    public static SPWorkflowActivationProperties GetWorkflowProperties(Microsoft.SharePoint.WorkflowActions.WorkflowContext vbWorkflowContext)
    {
      Type type = vbWorkflowContext.GetType();
      // Reads the non-public m_inProps field by reflection; if the runtime type has no such field,
      // field is null and the next line throws NullReferenceException.
      FieldInfo field = type.GetField("m_inProps", BindingFlags.NonPublic | BindingFlags.Instance);
      return ((SPWorkflowActivationProperties)(field.GetValue(vbWorkflowContext)));
    }

    private void ReleaseSite()
    {
      if (spWeb != null)
      {
        spWeb.Dispose();
        spWeb = null;
      }
      if (spSite != null)
      {
        spSite.Dispose();
        spSite = null;
      }
    }

    /// <summary>
    /// Drops the file and the handles so a later ItemFile call reopens them; FormData is kept.
    /// </summary>
    public void Dispose()
    {
      ReleaseSite();
      spFile = null;
      GC.SuppressFinalize(this);
    }
  }
}

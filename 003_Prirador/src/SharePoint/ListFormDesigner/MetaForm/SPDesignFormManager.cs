/*
 * Stores each form document as a serialized string record through LFDListUtilities. Save either
 * overwrites the record with the document's Id or creates a record keyed by name, web URL, list id
 * and form type. The two Load overloads fetch by id or by those keys and deserialize with
 * FormDocument.LoadFromString.
 */
using System;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security.Cryptography;
using System.Security.Principal;
using Prirador.BusinessFoundation.MetaForm;

namespace Prirador.SharePoint.ListFormDesigner.MetaForm
{
    public static class SPDesignFormManager
    {
        public static void Save(FormDocument document, string webUrl, string listId, int formType)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            // The settings list is written under RunWithElevatedPrivileges, so the caller's own
            // rights on it do not limit the write.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList dList = LFDListUtilities.CreateListSettings();
                // If no settings list is returned, nothing is written and no error is raised.
                if (dList != null)
                {
                    if (document.Id != null)
                    {
                        LFDListUtilities.SaveRecordToListById(document.Id.Value, FormDocument.GetString(document));
                    }
                    else
                    {
                            LFDListUtilities.CreateNewRecordToSettings(document.Name, webUrl, listId, formType, FormDocument.GetString(document));
                    }
                }
            });
        }

        internal static void Delete(int documentId)
        {
            LFDListUtilities.DeleteRecordFromListById(documentId);
        }
        public static FormDocument Load(int documentId)
        {
            FormDocument fDocument = null;
            string nameColumnValue = LFDListUtilities.GetXmlConfigForList(documentId);
            // An absent or empty record yields null, which SPFormController treats as no stored
            // form.
            if (!string.IsNullOrEmpty(nameColumnValue))
            {
                fDocument = FormDocument.LoadFromString(nameColumnValue);
            }
            return fDocument;
        }

        internal static FormDocument Load(string formName, string webUrl, string listId, int type)
        {
            FormDocument fDocument = null;

            string nameColumnValue = LFDListUtilities.GetXmlConfigForList(formName, webUrl, listId, type);

            if (!string.IsNullOrEmpty(nameColumnValue))
            {
                fDocument = FormDocument.LoadFromString(nameColumnValue);
            }
            return fDocument;
        }
    }
}

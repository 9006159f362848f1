/*
 * Provides a SharePoint picker-style entity editor that resolves typed names against Exchange. The
 * connection settings are stored serialized in CustomProperty and rebuilt on each read of
 * DataSource, which ValidateEntity passes to ExchangeHelper to resolve each key. OnInit points the
 * browse dialog at ExchangeUserPickerDialog. When a ScriptManager is on the page, OnPreRender
 * registers the client scripts the editor needs and seeds them with the current entities as XML
 * built by WriteEntitiesXml.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Text;
using System.Globalization;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

using Prirador.SharePoint.Calendar;
using Prirador.SharePoint.Exchange;
using Microsoft.Exchange.WebServices.Data;


namespace Prirador.SharePoint.Calendar.ExchangePicker
{
	public class ExchangeUserEntityEditor : EntityEditorWithPicker
	{
		#region Properties

		/// <summary>
		/// The getter deserializes a new object from CustomProperty on every call, so changes to
		/// the returned object are lost unless it is assigned back. It returns null when
		/// CustomProperty is empty. The setter calls Serialize on the value, so it needs a non-null
		/// value.
		/// </summary>
		public DataSourceSetting DataSource
		{
			get
			{
				if ( !String.IsNullOrEmpty(CustomProperty) )
				{
					return DataSourceSetting.Deserialize(CustomProperty);
				}
				else return null;
			}
			set
			{
				CustomProperty = value.Serialize();
			}
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// Initializes the object when the page is first loaded.
		/// </summary>
		/// <param name="e">E.</param>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Set after base initialisation; this type is what the picker dialog opens.
			PickerDialogType = typeof(ExchangeUserPickerDialog);
		}

		public string SelectedValue
		{
			get
			{
				// Only the first resolved entity counts; with none, the result is an empty string.
				if (ResolvedEntities.Count > 0) return ((PickerEntity)ResolvedEntities[0]).Key;
				return String.Empty;
			}
			set
			{
				// Replaces all current entities with one entity whose key is the raw value, then
				// validates so that key can be resolved.
				PickerEntity Entity = new PickerEntity();
				Entity.Key = value;

				ArrayList Entities = new ArrayList();
				Entities.Add(Entity);

				UpdateEntities(Entities);
				Validate();
			}
		}

		public override PickerEntity ValidateEntity(PickerEntity needsValidation)
		{
			ExchangeHelper helper = new ExchangeHelper(DataSource);
			// Resolution uses DataSource as it reads at this moment; with an empty CustomProperty
			// the helper receives null.
			NameResolutionCollection nameResolutions = helper.ResolveName(needsValidation.Key);

			switch (nameResolutions.Count)
			{
				case 0:
					needsValidation.Description = "No match";
					return needsValidation;
				// Only a unique match resolves: the key becomes the mailbox address and the
				// display text the mailbox name, so a typed "smith" with one match turns into that
				// mailbox's address. Zero or several matches only set a description and leave
				// IsResolved as it was.
				case 1:
					needsValidation.Key = nameResolutions[0].Mailbox.Address;
					needsValidation.DisplayText = nameResolutions[0].Mailbox.Name;
					needsValidation.IsResolved = true;
					return needsValidation;
				default:
					needsValidation.Description = "Multiple matches";
					return needsValidation;
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
		}

		public virtual bool LoadPostData(string postDataKey, NameValueCollection values)
		{
			EnsureChildControls();
			base.LoadPostData(postDataKey, values);

			return IsChanged;
		}

		/// <summary>
		/// Server side initiation based on ScriptManager existance.
		/// </summary>
		/// <param name="e">E.</param>
		protected override void OnPreRender(EventArgs e)
		{
			// A control with the ID DummyPicker registers no scripts, and all registration also
			// needs a ScriptManager; otherwise only base pre-rendering runs.
			if (ID != "DummyPicker")
			{
				string currentWeb = SPControl.GetContextWeb(Context).ServerRelativeUrl;

				if (ScriptManager.GetCurrent(Page) != null)
				{
					// Both values are ECMAScript-encoded so that quotes in the XML or the client
					// ID cannot end the string literals early; the callback receives the current
					// entities.
					string script = "var xml2='"
						+ SPHttpUtility.EcmaScriptStringLiteralEncode(ToEntitiesXml(Entities, false))
						+ "';\r\nvar ctx2='" + SPHttpUtility.EcmaScriptStringLiteralEncode(ClientID)
						+ "';\r\nEntityEditorCallback(xml2,ctx2,true);";
					ScriptManager.RegisterClientScriptBlock(this, GetType(),
						ClientID + "_setInitialData", script, true);

					//Using the javascript for SharePoint's picker;
					script =
						"\r\n                    <script language=\"javascript\">\r\n                    "
							+ PickerDialog.PickerActivateScript(this, currentWeb, 
							DialogTitle, DialogImage)
							+ "\r\n                    </script>";

					ScriptManager.RegisterClientScriptBlock(this, typeof(EntityEditorWithPicker),
													"__Dialog__" + ClientID,
													script, false);

					ScriptLink.Register(Page, "core.js", true);

					HtcMenuClientFiles.RegisterScript(Page);

					ScriptLink.Register(Page, "ie55up.js", true);

					// Keys that include ClientID keep each editor's scripts separate when several
					// editors share a page. MaximumHeight is formatted with the invariant culture
					// so the script gets a plain number.
					ScriptManager.RegisterStartupScript(this, GetType(), ClientID + "_firstLoadResize",
						 "PickerAdjustHeight('" +
						SPHttpUtility.EcmaScriptStringLiteralEncode(ClientID) +
						"', " + MaximumHeight.ToString(CultureInfo.InvariantCulture) + ");", true);

					//which version of the inputControl to use
					ScriptManager.RegisterClientScriptBlock(this, typeof(EntityEditor),
						"_PICKER_IS_IE5_PLUS_",
						"var EntityEditor_UseContentEditableControl = " +
						(UseContentEditableControl ? "true;" : "false;"), true);

					ScriptManager.RegisterOnSubmitStatement(this,
													 typeof(EntityEditor),
													 "__EDITOR_SUBMIT__" + ClientID,
														"copyUplevelToHidden('" +
														SPHttpUtility.EcmaScriptStringLiteralEncode(ClientID) +
														"');");
				}
			}
			base.OnPreRender(e);
		}

		internal string ToEntitiesXml(ArrayList entities, bool append)
		{
			return WriteEntitiesXml(entities, base.ErrorMessage, base.EntitySeparator, base.MaximumHeight, append);
		}

		/// <summary>
		/// Writes an Entities element with Append, Error, an optional Separator and MaxHeight
		/// attributes, then each entity's own XML unescaped inside it. For example, append false,
		/// separator ';' and height 3 give Append="False", Separator=";" and MaxHeight="3". A
		/// separator of '\0' leaves out the Separator attribute.
		/// </summary>
		internal static string WriteEntitiesXml(ArrayList entities, string errorMessage,
				char separator, int maxHeight, bool append)
		{
			StringBuilder builder = new StringBuilder(0x100);
			XmlTextWriter tw = new XmlTextWriter(new StringWriter(builder, CultureInfo.InvariantCulture));

			tw.WriteStartElement("Entities");
			tw.WriteAttributeString("Append", append.ToString());
			tw.WriteAttributeString("Error", errorMessage);

			if (separator != '\0')
			{
				tw.WriteAttributeString("Separator", separator.ToString());
			}
			tw.WriteAttributeString("MaxHeight",
				maxHeight.ToString(CultureInfo.InvariantCulture));

			IEnumerator enumerator = entities.GetEnumerator();
			while (enumerator.MoveNext())
			{
				// Every item must be a PickerEntity, or the cast throws.
				tw.WriteRaw(((PickerEntity)enumerator.Current).ToXmlData());
			}

			tw.WriteEndElement();
			tw.Close();

			enumerator.Reset();
			enumerator = null;

			return builder.ToString();
		}

		public override void Validate()
		{
			base.Validate();
		}

		#endregion //Methods
	}
}

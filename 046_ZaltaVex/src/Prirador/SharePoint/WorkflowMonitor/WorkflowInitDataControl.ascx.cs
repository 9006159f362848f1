/*
 * Shows the initiation-form fields of a workflow subscription and returns what the user typed into
 * them. On every load, InitControl looks up the subscription named by SubscriptionId through
 * WorkflowServicesManager and reads its definition's FormField XML. Each Field element whose
 * FormType is Initiation is bound to lvFields as an InitParameter carrying its display name, type
 * and default text. GetInputFields then reads the bound rows back into a dictionary keyed by
 * display name.
 */
using System.Collections.Generic;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowServices;
using Prirador.SharePoint.Helpers;

namespace Prirador.SharePoint.WorkflowMonitor
{
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;

	public class WorkflowInitDataControl : System.Web.UI.UserControl
	{
		#region Controls

		protected PlaceHolder phContent;
		protected Label lblFieldNameHeader;
		protected Label lblTypeHeader;
		protected Label lblValueHeader;
		protected ListView lvFields;

		#endregion


		#region Properties

		/// <summary>
		/// Must hold a GUID string before OnLoad runs; new Guid throws on null or malformed text.
		/// </summary>
		public string SubscriptionId { get; set; }

		#endregion


		#region Events Handling


		#region Page Events

		protected override void OnInit(EventArgs e)
		{
			this.AddSubscription();
			this.AddLocalization();
		}

		protected override void OnLoad(EventArgs e)
		{
			this.InitControl();
		}

		#endregion


		#endregion


		#region Methods


		internal IDictionary<string, object> GetInputFields()
		{
			IDictionary<string, object> fields = new Dictionary<string, object>();
			if (this.lvFields.Items.Count > 0)
			{
				foreach (ListViewItem item in this.lvFields.Items)
				{
					Label lblFieldName = item.FindControl("lblFieldName") as Label;
					item.FindControl("lblType");
					TextBox txtValue = item.FindControl("txbValue") as TextBox;
					// Keys are field display names and values are the text-box strings; a repeated
					// display name makes Add throw ArgumentException.
					fields.Add(new KeyValuePair<string, object>(lblFieldName.Text, txtValue.Text));
				}
			}

			return fields;
		}


		#region InitControl

		private void InitControl()
		{
			WorkflowServicesManager manager = new WorkflowServicesManager(SPContext.Current.Web);
			WorkflowSubscriptionService svc = manager.GetWorkflowSubscriptionService();
			WorkflowSubscription subscription = svc.GetSubscription(new Guid(SubscriptionId));
			// Nothing is bound and no message appears when the subscription or its definition is
			// not found.
			if (subscription != null)
			{
				WorkflowDeploymentService workflowDeploymentService = manager.GetWorkflowDeploymentService();
				WorkflowDefinition definition = workflowDeploymentService.GetDefinition(subscription.DefinitionId);
				if (definition != null)
				{
					XmlDocument doc = new XmlDocument();
					// With no resolver set, external DTDs and entities referenced from the
					// FormField XML are not fetched.
					doc.XmlResolver = null;
					doc.LoadXml(definition.FormField);
					List<InitParameter> parameters = new List<InitParameter>();
					XmlNodeList nodeList = doc.GetElementsByTagName("Field");
					// The fallback message appears only when the XML has no Field elements at all;
					// if Fields exist but none has FormType Initiation, an empty list is bound
					// instead.
					if (nodeList.Count > 0)
					{
						foreach (XmlNode node in nodeList)
						{
							if (node.Attributes["FormType"] != null && node.Attributes["FormType"].Value == "Initiation")
							{
								InitParameter parameter = new InitParameter();
								// DisplayName and Type are read without null checks, so an
								// initiation Field that lacks either attribute throws
								// NullReferenceException.
								parameter.Name = node.Attributes["DisplayName"].Value;
								parameter.Type = node.Attributes["Type"].Value;
								// The Default child element's text becomes the starting value, or
								// an empty string when that element is absent.
								parameter.Value = node["Default"] != null ? node["Default"].InnerText : string.Empty;
								parameters.Add(parameter);
							}
						}

						lvFields.DataSource = parameters;
						lvFields.DataBind();
					}
					else
					{
						phContent.Controls.Clear();
						phContent.Controls.Add(new LiteralControl("No initiation form parameters"));
					}
				}
			}
		}

		#endregion
		#region AddLocalization
		
		/// <summary>
		/// Add localization
		/// </summary>
		private void AddLocalization()
		{
			this.lblFieldNameHeader.Text = ResourceHelper.GetLocalizedString("InitWorkflowControl_NameHeader");
			this.lblTypeHeader.Text = ResourceHelper.GetLocalizedString("InitWorkflowControl_TypeHeader");
			this.lblValueHeader.Text = ResourceHelper.GetLocalizedString("InitWorkflowControl_ValueHeader");
		}

		#endregion

		#region AddSubscription
		
		/// <summary>
		/// Add Subscription
		/// </summary>
		private void AddSubscription()
		{

		}

		#endregion

		#endregion
	}
}

using System;
using System.Windows.Forms;

using Microsoft.ManagementConsole;

namespace Prirador.LicenseManager
{
	/// <summary>
	/// The display control for the LicenseFormView.
	/// </summary>
	public partial class LicenseFormViewControl : UserControl, IFormViewControl
	{
		/// <summary>
		/// Constructs a new instance of the LicenseFormViewControl object.
		/// </summary>
		public LicenseFormViewControl()
		{
			// Required for Windows.Forms Class Composition Designer support
			InitializeComponent();

			// Everything on this control should go into the scope pane.
			this.Dock = DockStyle.Fill;
		}

		/// <summary>
		/// Initializes the control.
		/// </summary>
		/// <param name="view">An instance of LicenseFormView object.</param>
		void IFormViewControl.Initialize( FormView view )
		{
			View = (LicenseFormView)view;

			// The view's scope node must be a LicenseScopeNode, or this cast throws.
			Type activatorType=((LicenseScopeNode)View.ScopeNode).ActivatorType;
			object license=((LicenseScopeNode)View.ScopeNode).License;

			InitializeCommonInfo(activatorType, license);
			InitializeRegistrationInfo(activatorType, license);
			// Limits are read last and inside a catch-all, so any failure there leaves the table
			// empty or holding only the rows added before the throw. Failures in the two sections
			// above still propagate.
			try
			{
				InitializeLimit(activatorType, license);
			}
			catch
			{
			}
		}


		/// <summary>
		/// Initialize the Common Information Sections
		/// </summary>
		private void InitializeCommonInfo(Type activatorType,object license)
		{
			string[] parameters=ProductLicenseManager.GetLicenseCommonInfo(activatorType, license);

			textBoxLicenseName.Text=license.ToString();
			// The returned array must hold at least three entries: index 0 is organisation, 1 is
			// user name and 2 is serial number.
			textBoxSerialNumber.Text=parameters[2];
			textBoxOrganization.Text=parameters[0];
			textBoxUserName.Text=parameters[1];

			textBoxLicenseStatus.Text=LicenseStatus.GetText(activatorType, license);
			textBoxLicenseStatus.ForeColor=LicenseStatus.GetColor(activatorType, license);
		}//InitializeCommonInfo
			
		

		/// <summary>
		/// Initializes the Registration Information section.
		/// </summary>
		private void InitializeRegistrationInfo(Type activatorType,object license)
		{
			System.Collections.Hashtable ht = ProductLicenseManager.GetLicenseRegistrationInfo(activatorType, license);
			// Hashtable order is not defined, so rows may appear in any order. Every key must be a
			// string and every value a string or null, or the casts throw.
			foreach (string key in ht.Keys)
			{
				string value = (string)ht[key];
				ListViewItem item = new ListViewItem(key);
				// A null value shows as an empty cell.
				item.SubItems.Add(value == null ? string.Empty : value);
				listViewRegistrationInfo.Items.Add(item);
			}
		}

		/// <summary>
		/// This initializes the Limit section.
		/// </summary>
		private void InitializeLimit( Type activatorType, object license)
		{
			System.Collections.Hashtable ht = ProductLicenseManager.GetLicenseLimits(activatorType,license);
			foreach (string key in ht.Keys)
			{
				string value = (string)ht[key];
				ListViewItem item = new ListViewItem(key);
				item.SubItems.Add(value == null ? string.Empty : value);
				listViewLimits.Items.Add(item);
			}
		}//Initialize Limit

		/// <summary>
		/// The view this control belongs to.
		/// </summary>
		public LicenseFormView View
		{
			get;
			set;
		}
	}
}

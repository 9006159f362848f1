/*
 * Registers this assembly's list event receivers on one named list and removes them again, keeping
 * in each receiver's Data string an XML document with an AlertID element and a Site element.
 * AddEventReceiver and DeleteEventReceiver map an alert type code to one or more receiver types.
 * For each type they find the receiver by type and assembly name, creating it when adding, and
 * then add or remove the alert ID in the AlertID Value attribute through AlertIdUtilities. Every
 * getList call disposes the previously opened site, opens a new one and sets AllowUnsafeUpdates to
 * true on the list's web. updateSettings, which both public methods call last, sets it back to
 * false.
 */
using System;
using Microsoft.SharePoint;
using System.Xml;
using System.Collections.Generic;


namespace Prirador.SharePoint.AlertsReceivers
{
	public class PriradorEventReceiverManager
	{
		/// <summary>
		/// getEventReceiver compares each receiver's Assembly to this string for exact equality, so
		/// it must match the full name the receivers were added with.
		/// </summary>
		public const string assemblyName = "Prirador.SharePoint.AlertsReceivers, Version=14.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16";
		public const string sClassName = "Prirador.SharePoint.AlertsReceivers.ListItemEventReceiver";
		private string plug_ApplicationListsUrl;
		private string plug_ApplicationListName;
		private string plug_SiteUrl;
		/// <summary>
		/// Holds the site opened by the latest getList call; each later call disposes it and
		/// replaces it.
		/// </summary>
		private SPSite plug_Site;

		public PriradorEventReceiverManager(string siteUrl, string applicationListsUrl, string applicationListName)
		{
			plug_ApplicationListsUrl = applicationListsUrl;
			plug_ApplicationListName = applicationListName;
			plug_SiteUrl = siteUrl;
		}

		/// <summary>
		/// Type "3" removes the ItemAdded, ItemUpdating and ItemUpdated entries. "5" and any
		/// unlisted code remove nothing, but the web setting is still reset.
		/// </summary>
		public void DeleteEventReceiver(string alertType, int alertID)
		{
			switch (alertType)
			{
				case "5": break;
				case "1": deleteTask(alertID); break;
				case "2": deleteDiscussion(alertID); break;
				case "6": deleteDocument(alertID); break;
				case "3": deleteCalendar(alertID); break;
			}
			updateSettings();
		}

		private void deleteTask(int alertID)
		{
			deleteAdded(alertID, Microsoft.SharePoint.SPEventReceiverType.ItemAdded);
		}

		private void deleteDiscussion(int alertID)
		{
			deleteAdded(alertID, Microsoft.SharePoint.SPEventReceiverType.ItemUpdating);
			deleteAdded(alertID, Microsoft.SharePoint.SPEventReceiverType.ItemUpdated);
		}

		private void deleteDocument(int alertID)
		{
			deleteAdded(alertID, Microsoft.SharePoint.SPEventReceiverType.ItemDeleting);
		}

		/// <summary>
		/// A NullReferenceException while reading the receiver's Data is swallowed, so a list
		/// without a matching receiver is treated as having nothing to delete.
		/// </summary>
		private void deleteAdded(int alertID, Microsoft.SharePoint.SPEventReceiverType spType)
		{
			SPList list = this.getList();

			Guid id = getEventReceiver(spType, list, PriradorEventReceiverManager.assemblyName);
			try
			{
				string data = list.EventReceivers[id].Data;
				this.deleteDataAdded(data, alertID, list, id);
			}
			catch (NullReferenceException ex)
			{
				//#2855 (webpart with list instance was deleted)
			}
		}

		/// <summary>
		/// If the stored value is exactly this one ID, the whole receiver is deleted. Otherwise the
		/// ID is taken out of the value and the shortened Data is saved back on the same receiver.
		/// </summary>
		private void deleteDataAdded(string data, int alertID, SPList list, Guid id)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				if (checkDataAdded(data, alertID))
				{
					deleteReceiverData(id, list);
				}
				else
				{
					data = deleteReceiverData(data, alertID);
					list.EventReceivers[id].Data = data;
					list.EventReceivers[id].Update();
				}
				list.Update();
			});
		}

		private void deleteCalendar(int alertID)
		{
			deleteTask(alertID);
			deleteDiscussion(alertID);
		}

		/// <summary>
		/// Returns true only when the Value attribute has no '#' and equals the ID as text. For
		/// example, "12" with ID 12 gives true, while "12#15" always gives false and goes to the
		/// rewrite path.
		/// </summary>
		private bool checkDataAdded(string data, int alertID)
		{
			XmlDocument xml = new XmlDocument();
			xml.LoadXml(data);
			XmlNode alertIDNode = xml.GetElementsByTagName("AlertID")[0];
			if (!alertIDNode.Attributes["Value"].Value.Contains("#") && alertIDNode.Attributes["Value"].Value.Equals(alertID.ToString()))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only the AlertID Value attribute changes; the Site element and the rest of the XML are
		/// returned as they were loaded.
		/// </summary>
		private string deleteReceiverData(string data, int alertID)
		{
			XmlDocument xml = new XmlDocument();
			xml.LoadXml(data);
			XmlNode alertIDNode = xml.GetElementsByTagName("AlertID")[0];

			List<string> alertIDs = AlertIdUtilities.SplitAlertIds(alertIDNode.Attributes["Value"].Value);
			AlertIdUtilities.RemoveAlertId(alertIDs, alertID.ToString());
			alertIDNode.Attributes["Value"].Value = AlertIdUtilities.JoinAlertIds(alertIDs);

			return xml.OuterXml;
		}

		/// <summary>
		/// Unlike the string overload, this one removes the receiver from the list entirely rather
		/// than editing its Data.
		/// </summary>
		private void deleteReceiverData(Guid id, SPList list)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				list.EventReceivers[id].Delete();
				list.Update();
			});
		}

		/// <summary>
		/// A null or empty type skips registration, but updateSettings still runs. Type "3"
		/// registers the ItemAdded, ItemUpdating and ItemUpdated receivers.
		/// </summary>
		public void AddEventReceiver(string alertType, int alertID)
		{
			if (!string.IsNullOrEmpty(alertType))
			{
				switch (alertType)
				{
					case "5": break;
					case "1": addTask(alertID); break;
					case "2": addDiscussion(alertID); break;
					case "6": addDocument(alertID); break;
					case "3": addCalendar(alertID); break;
				}
			}
			updateSettings();
		}

		/// <summary>
		/// Reverses the AllowUnsafeUpdates = true that getList sets. Because it calls getList
		/// itself, it opens the site again first.
		/// </summary>
		private void updateSettings()
		{
			SPList applicationList = getList();
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				applicationList.ParentWeb.AllowUnsafeUpdates = false;
				applicationList.ParentWeb.Update();
			});
		}

		private void addTask(int alertID)
		{
			SPList list = getList();

			// The second lookup returns the ID of either the receiver that already existed or the
			// one just added, so both cases reach addReceiverData the same way.
			if (PriradorEventReceiverManager.getEventReceiver(SPEventReceiverType.ItemAdded, list, PriradorEventReceiverManager.assemblyName) == Guid.Empty)
			{
				list.EventReceivers.Add(SPEventReceiverType.ItemAdded, PriradorEventReceiverManager.assemblyName, PriradorEventReceiverManager.sClassName);
			}
			Guid receiverId = PriradorEventReceiverManager.getEventReceiver(SPEventReceiverType.ItemAdded, list, PriradorEventReceiverManager.assemblyName);
			addReceiverData(receiverId, list, alertID);
		}

		private void addDocument(int alertID)
		{
			SPList list = getList();
			if (PriradorEventReceiverManager.getEventReceiver(SPEventReceiverType.ItemDeleting, list, PriradorEventReceiverManager.assemblyName) == Guid.Empty)
			{
				list.EventReceivers.Add(SPEventReceiverType.ItemDeleting, PriradorEventReceiverManager.assemblyName, PriradorEventReceiverManager.sClassName);
			}
			Guid receiverId = PriradorEventReceiverManager.getEventReceiver(SPEventReceiverType.ItemDeleting, list, PriradorEventReceiverManager.assemblyName);
			addReceiverData(receiverId, list, alertID);
		}

		private void addDiscussion(int alertID)
		{
			SPList list = getList();
			if (PriradorEventReceiverManager.getEventReceiver(SPEventReceiverType.ItemUpdating, list, PriradorEventReceiverManager.assemblyName) == Guid.Empty)
			{
				list.EventReceivers.Add(SPEventReceiverType.ItemUpdating, PriradorEventReceiverManager.assemblyName, PriradorEventReceiverManager.sClassName);
			}
			Guid receiverId = PriradorEventReceiverManager.getEventReceiver(SPEventReceiverType.ItemUpdating, list, PriradorEventReceiverManager.assemblyName);
			addReceiverData(receiverId, list, alertID);

			// This getList call disposes the site that the first list came from, so the rest of
			// the method works only with the newly fetched list.
			list = getList();
			if (PriradorEventReceiverManager.getEventReceiver(SPEventReceiverType.ItemUpdated, list, PriradorEventReceiverManager.assemblyName) == Guid.Empty)
			{
				list.EventReceivers.Add(SPEventReceiverType.ItemUpdated, PriradorEventReceiverManager.assemblyName, PriradorEventReceiverManager.sClassName);
			}
			receiverId = PriradorEventReceiverManager.getEventReceiver(SPEventReceiverType.ItemUpdated, list, PriradorEventReceiverManager.assemblyName);
			addReceiverData(receiverId, list, alertID);
		}

		private void addCalendar(int alertID)
		{
			addTask(alertID);
			addDiscussion(alertID);
		}

		/// <summary>
		/// Linear scan that returns the first receiver matching both type and assembly, or
		/// Guid.Empty if none does; with duplicates, only the first is ever edited.
		/// </summary>
		private static Guid getEventReceiver(SPEventReceiverType eventReceiverType, SPList list, string assemblyName)
		{
			for (int i = 0; i < list.EventReceivers.Count; i++)
			{
				if (list.EventReceivers[i].Type == eventReceiverType &&
					list.EventReceivers[i].Assembly == assemblyName)
				{
					return list.EventReceivers[i].Id;
				}
			}
			return Guid.Empty;
		}

		/// <summary>
		/// The site stays open so the returned list can be used later; it is disposed on the next call.
		/// </summary>
		private SPList getList()
		{
			// Disposing the old site here means a list returned by an earlier call must not be
			// used after this one.
			SPList list = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				if (plug_Site != null)
				{
					plug_Site.Dispose();
				}
				plug_Site = new SPSite(plug_ApplicationListsUrl);
				SPWeb spWeb = plug_Site.OpenWeb();
				list = spWeb.Lists[plug_ApplicationListName];
				list.ParentWeb.AllowUnsafeUpdates = true;
				list.ParentWeb.Update();
				list.Update();
			});
			return list;
		}

		/// <summary>
		/// Empty Data starts a new XML document holding this ID; otherwise the ID is merged into
		/// the existing list. Only the Update calls run with elevated privileges.
		/// </summary>
		private void addReceiverData(Guid id, SPList list, int alertID)
		{
			XmlDocument xml;
			string data;
			xml = new XmlDocument();
			data = "";
			if (string.IsNullOrEmpty(list.EventReceivers[id].Data))
			{
				xml = createNewXMLOnFirstRecEvent(alertID);
				list.EventReceivers[id].Data = xml.OuterXml;
			}
			else
			{
				data = addNewAlertIdToData(list.EventReceivers[id].Data, alertID);
				list.EventReceivers[id].Data = data;
			}
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				list.EventReceivers[id].Update();
				list.Update();
			});
		}


		/// <summary>
		/// For alert 4, this produces an AlertID element with Value "4" and a Site element holding
		/// the URL given to the constructor.
		/// </summary>
		private XmlDocument createNewXMLOnFirstRecEvent(int alertID)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(@"<Data>  <AlertID Value=""" + alertID + @"""></AlertID>  <Site Value=""" + plug_SiteUrl + @"""></Site></Data>");

			return xmlDoc;
		}

		/// <summary>
		/// Adds the ID through AlertIdUtilities and returns the whole document, so the Site element
		/// is kept.
		/// </summary>
		private string addNewAlertIdToData(string data, int alertID)
		{
			XmlDocument xml = new XmlDocument();
			xml.LoadXml(data);

			if (!string.IsNullOrEmpty(data))
			{
				XmlNode alertIDNode = xml.GetElementsByTagName("AlertID")[0];
				List<string> alertIDs = AlertIdUtilities.SplitAlertIds(alertIDNode.Attributes["Value"].Value);
				AlertIdUtilities.AddAlertId(alertIDs, alertID.ToString());
				alertIDNode.Attributes["Value"].Value = AlertIdUtilities.JoinAlertIds(alertIDs);
			}
			return xml.OuterXml;
		}
	}
}

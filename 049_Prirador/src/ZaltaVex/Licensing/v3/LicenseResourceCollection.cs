/*
 * Keeps an ordered list of LicenseResource objects on WithEventsCollection's List, with
 * case-insensitive lookup by name and XML round-tripping of a Resources element. SetData and
 * AddOrReplace go through IndexOfName, so they update or replace the first resource with a
 * matching name. The other add methods append without checking names, so duplicate names can
 * occur.
 */
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3 {
	[Serializable]
	internal sealed class LicenseResourceCollection: WithEventsCollection {
		public LicenseResourceCollection() {}

		public LicenseResource this[int index] {
			// The as cast yields null for an element that is not a LicenseResource.
			get { return List[index] as LicenseResource; }
			set { List[index] = value; }
		}

		/// <summary>
		/// Returns null for an unknown name. Otherwise, reading Data may trigger the resource's
		/// lazy load from address, encoded text or file.
		/// </summary>
		public byte[] GetData(string name) {
			int index = IndexOfName(name);
			if(index == -1) return null;
			return ((LicenseResource) List[index]).Data;
		}

		public void SetData(string name, byte[] data) {
			int index = IndexOfName(name);
			if(index == -1) {
				Create(name, data);
				return;
			}
			((LicenseResource) List[index]).Data = data;
		}

		public int AddResource(LicenseResource resource) {
			return List.Add(resource);
		}

		public void AddOrReplace(LicenseResource resource) {
			if(resource == null) return;
			int index = IndexOfName(resource.Name);
			if(index == -1)
				AddResource(resource);
			else
				this[index] = resource;
		}

		public LicenseResource Create(string name, byte[] data) {
			LicenseResource resource = new LicenseResource(name, data);
			List.Add(resource);
			return resource;
		}

		public void AddRange(LicenseResource[] resources) {
			if(resources == null) return;
			foreach(LicenseResource resource in resources)
				AddResource(resource);
		}

		public void AddAll(LicenseResourceCollection resources) {
			if(resources == null) return;
			foreach(LicenseResource resource in resources)
				AddResource(resource);
		}

		public void InsertResource(int index, LicenseResource resource) {
			List.Insert(index, resource);
		}

		public void RemoveResource(LicenseResource resource) {
			List.Remove(resource);
		}

		public void CopyResourcesTo(LicenseResource[] array, int index) {
			List.CopyTo(array, index);
		}

		public int IndexOfResource(LicenseResource resource) {
			return List.IndexOf(resource);
		}

		/// <summary>
		/// Names are compared ignoring case, so "Logo.PNG" finds "logo.png". The first match wins,
		/// and two null names compare equal.
		/// </summary>
		public int IndexOfName(string name) {
			for(int i = 0; i < Count; i++) {
				if(String.Compare(name, this[i].Name, true) == 0)
					return i;
			}
			return -1;
		}

		public bool ContainsResource(LicenseResource resource) {
			return List.Contains(resource);
		}

		public bool HasName(string name) {
			return IndexOfName(name) != -1;
		}

		/// <summary>
		/// Existing items are dropped first. If the current element is not Resources, nothing is
		/// read. Child Resource elements are added, other elements are skipped, and the first
		/// non-start node is consumed before returning.
		/// </summary>
		public void ReadXml(XmlReader reader) {
			ArgumentGuard.NotNull(reader, "reader");
			if(Count > 0)
				Clear();
			reader.MoveToContent();
			if(reader.Name != "Resources") return;
			reader.Read();
			while(!reader.EOF) {
				if(reader.IsStartElement()) {
					if(reader.Name == "Resource") {
						LicenseResource resource = new LicenseResource();
						resource.ReadXml(reader);
						AddResource(resource);
					} else {
						reader.Skip();
					}
				} else {
					reader.Read();
					return;
				}
			}
		}

		public void WriteXml(XmlWriter writer, LicenseSigner signer) {
			ArgumentGuard.NotNull(writer, "writer");
			// An empty collection writes no Resources element at all. ReadXml then returns on
			// seeing a different element name.
			if(Count == 0) return;
			writer.WriteStartElement("Resources");
			foreach(LicenseResource resource in this)
				resource.WriteXml(writer, signer);
			writer.WriteEndElement();
		}
	}
}

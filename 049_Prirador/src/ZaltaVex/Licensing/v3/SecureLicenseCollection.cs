/*
 * Keeps an ordered list of SecureLicense objects tied to one LicenseFile, on top of an
 * event-raising collection base. Lookups by license id scan the list linearly through IndexOfId,
 * which the string indexer and RemoveById both use. Each element the base reports as added gets
 * the collection's license file, so members share that owner.
 */
using System;
using System.Collections;

namespace ZaltaVex.Licensing.v3 {
	
	[Serializable()]
	internal sealed class SecureLicenseCollection : ZaltaVex.Licensing.v3.WithEventsCollection {
		/// <summary>
		/// Only the internal constructor sets this. With the public constructor it stays null, and
		/// OnAdded then stamps null onto added licenses.
		/// </summary>
		internal LicenseFile _licenseFile;

		public SecureLicenseCollection() {
		}

		internal SecureLicenseCollection(LicenseFile c) {
			this._licenseFile = c;
		}

		public LicenseFile LicenseFile {
			get {
				return this._licenseFile;
			}
		}

		[System.Runtime.CompilerServices.IndexerName("Item")]
		public SecureLicense this[int index] {
			get {
				// An element that is not a SecureLicense comes back as null because of the as
				// cast.
				return base.List[index] as SecureLicense;
			}
			set {
				base.List[index] = value;
			}
		}

		[System.Runtime.CompilerServices.IndexerName("Item")]
		public SecureLicense this[string licenseId] {
			get {
				int i = this.IndexOfId(licenseId);
				if (i == -1) {
					return null;
				}
				return this[i];
			}
			set {
				// The key must equal the license's own id, so later lookups by that id find it.
				if ((value.LicenseId != licenseId)) {
					throw new SecureLicenseException("E_InvalidIdForLicense");
				}
				// An absent id is appended, and a present one is replaced at its first match.
				int i = this.IndexOfId(licenseId);
				if (i == -1) {
					this.Add(value);
					return;
				}
				this[i] = value;
			}
		}

		protected override void OnAdded(CollectionChangeArgs e) {
			base.OnAdded(e);
			SecureLicense lic = e.Element as SecureLicense;
			if (lic != null) {
				// Links the added license back to this collection's file.
				lic.licenseFile = this._licenseFile;
			}
		}

		public int Add(SecureLicense c) {
			return this.List.Add(c);
		}

		public void AddRange(SecureLicense[] c) {
			if ((c == null)) {
				return;
			}
			int i = 0;
			for (
			; (i < c.Length); i = (i + 1)) {
				this.Add(c[i]);
			}
		}

		public void AddCollection(SecureLicenseCollection c) {
			if ((c == null)) {
				return;
			}
			System.Collections.IEnumerator e = ((System.Collections.IEnumerable)c).GetEnumerator();
			try {
				for (
				; e.MoveNext(); ) {
					SecureLicense lc = ((SecureLicense)(e.Current));
					this.Add(lc);
				}
			}
			finally {
				System.IDisposable obj = (e as System.IDisposable);
				if (obj != null) {
					obj.Dispose();
				}
			}
		}

		public void Insert(int index, SecureLicense c) {
			this.List.Insert(index, c);
		}

		public void Remove(SecureLicense c) {
			this.List.Remove(c);
		}

		public void RemoveById(string licenseId) {
			int i = this.IndexOfId(licenseId);
			if (i != -1) {
				this.RemoveAt(i);
			}
		}

		public void CopyTo(SecureLicense[] c, int start) {
			this.List.CopyTo(c, start);
		}

		public int IndexOf(SecureLicense c) {
			return this.List.IndexOf(c);
		}

		public int IndexOfId(string licenseId) {
			int i = 0;
			for (
			; (i < this.Count); i = (i + 1)) {
				// Returns the first match, so with duplicate ids the later entries can't be
				// reached by id.
				if (this[i].LicenseId == licenseId) {
					return i;
				}
			}
			return -1;
		}

		public System.Boolean Contains(SecureLicense c) {
			return this.List.Contains(c);
		}

		public SecureLicense[] ToArray() {
			int count = this.Count;
			// An empty collection gives null, not a zero-length array, so callers must check for
			// null.
			if (count == 0) {
				return null;
			}
			SecureLicense[] arr = new SecureLicense[this.Count];
			this.CopyTo(arr, 0);
			return arr;
		}
	}
}

/*
 * Holds SecureLicense objects that belong to a LicenseFile and gives typed access by position or
 * by LicenseId. When the base collection reports an addition, OnAdded sets the license's
 * owningFile to this collection's file. Lookups by id scan the list from the start.
 */
using LicenseChangedHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using CollectionChangedHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using CollectionChangeArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using SerializationMode = ZaltaVex.Licensing.v3.LicenseSaveType;
using UpdateLevel = ZaltaVex.Licensing.v3.PeekResult;
namespace ZaltaVex.Licensing.v3 {
using System;

[Serializable]
public sealed class SecureLicenseCollection: WithEventsCollection {
	/// <summary>
	/// Set only by the internal constructor; with the public constructor it stays null, and added
	/// licenses then get a null owningFile.
	/// </summary>
	internal LicenseFile _licenseFile;

	public SecureLicenseCollection() {
	}

	internal SecureLicenseCollection(LicenseFile licenseFile) {
		_licenseFile = licenseFile;
	}

	public LicenseFile LicenseFile {
		get { return _licenseFile; }
	}

    [System.Runtime.CompilerServices.IndexerName("License")]
    public SecureLicense this[int index] {
        get {
            return base.List[index] as SecureLicense;
        }
        set {
            base.List[index] = (object) value;
        }
    }

	[System.Runtime.CompilerServices.IndexerName("License")]
	public SecureLicense this[string licenseId] {
		get {
			int index = IndexOfLicenseId(licenseId);
			if (index == -1) return null;
			return this[index];
		}
		// The key must equal the license's own LicenseId, otherwise an exception is thrown. A
		// matching entry is replaced; without a match the license is appended.
		set {
			if (value.LicenseId != licenseId) 
				throw new SecureLicenseException("E_InvalidIdForLicense");
			int index = IndexOfLicenseId(licenseId);
			if (index == -1) {
				Add(value);
			} else
				this[index] = value;
		}
	}

    /// <summary>
    /// Calls the base first, then links the added license to the owning file. Elements that are not
    /// a SecureLicense are left unchanged.
    /// </summary>
    protected override void OnAdded(CollectionChangeArgs e) {
        base.OnAdded(e);
		SecureLicense license = e.Element as SecureLicense;
		if (license != null) license.owningFile = _licenseFile;
    }

    public int Add(SecureLicense value) {
        return base.List.Add(((object) (value)));
    }

    public void AddRange(SecureLicense[] value) {
        if (value == null) 
            return;
        for (int i = 0; (i < value.Length); i = (i + 1)) {
            this.Add(value[i]);
        }
    }

    public void AddRange(SecureLicenseCollection value) {
        if (value == null) 
            return;
        System.Collections.IEnumerator enumerator = value.GetEnumerator();
        try {
            while (enumerator.MoveNext()) {
                SecureLicense item = ((SecureLicense) (enumerator.Current));
                this.Add(item);
            }
        }
        finally {
            System.IDisposable disposable = (enumerator as System.IDisposable);
            if ((disposable != null)) 
                disposable.Dispose();
        }
    }

    public void Insert(int index, SecureLicense value) {
        base.List.Insert(index, ((object) (value)));
    }

    public void Remove(SecureLicense value) {
        base.List.Remove(((object) (value)));
    }

	/// <summary>
	/// An unknown id does nothing.
	/// </summary>
	public void RemoveLicenseById(string licenseId) {
		int index = IndexOfLicenseId(licenseId);
		if (index != -1)
			RemoveAt(index);
	}

    public void CopyTo(SecureLicense[] array, int index) {
        base.List.CopyTo(array, index);
    }

    public int IndexOf(SecureLicense value) {
        return base.List.IndexOf(((object) (value)));
    }

	/// <summary>
	/// Uses ==, which is ordinal and case-sensitive, unlike the case-insensitive name lookup for
	/// resources.
	/// </summary>
	public int IndexOfLicenseId(string licenseId) {
		for (int i = 0; (i < Count); i = (i + 1)) {
			if ((this[i].LicenseId == licenseId)) 
				return i;
		}
		return -1;
	}

    public bool Contains(SecureLicense value) {
        return base.List.Contains(((object) (value)));
    }

    /// <summary>
    /// Returns null, not an empty array, when the collection is empty.
    /// </summary>
    public SecureLicense[] ToArray() {
        if ((this.Count == 0)) 
            return null;
        SecureLicense[] tempArray = new SecureLicense[this.Count];
            this.CopyTo(tempArray, 0);
        return tempArray;
    }
}
}

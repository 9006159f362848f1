namespace ZaltaVex.Licensing.v3 {
using System;

[Serializable]
internal sealed class SecureLicenseCollection: WithEventsCollection {
	internal LicenseFile _licenseFile;

	public SecureLicenseCollection() {
	}

	internal SecureLicenseCollection(LicenseFile licenseFile) {
		_licenseFile = licenseFile;
	}

	public LicenseFile OwnerFile {
		get { return _licenseFile; }
	}

    [System.Runtime.CompilerServices.IndexerName("License")]
    public SecureLicense this[int index] {
        get {
            return base.fu_[index] as SecureLicense;
        }
        set {
            base.fu_[index] = (object) value;
        }
    }

	[System.Runtime.CompilerServices.IndexerName("License")]
	public SecureLicense this[string licenseId] {
		get {
			int index = IndexOfLicenseId(licenseId);
			if (index == -1) return null;
			return this[index];
		}
		set {
			// The key must match the license's own id, so the lookup stays consistent. A mismatch
			// throws before any change is made.
			if (value.LicenseId != licenseId) 
				throw new SecureLicenseException("E_InvalidIdForLicense");
			int index = IndexOfLicenseId(licenseId);
			if (index == -1) {
				AddLicense(value);
			} else
				this[index] = value;
		}
	}

    /// <summary>
    /// Every license added through the base collection is attached to this collection's owning
    /// file. A collection made with the parameterless constructor attaches null.
    /// </summary>
    protected override void OnAdded(CollectionChangeArgs e) {
        base.OnAdded(e);
		SecureLicense license = e.Element as SecureLicense;
		if (license != null) license.License = _licenseFile;
    }

    public int AddLicense(SecureLicense value) {
        return base.fu_.Add(((object) (value)));
    }

    public void AddRange(SecureLicense[] value) {
        if (value == null) 
            return;
        for (int i = 0; (i < value.Length); i = (i + 1)) {
            this.AddLicense(value[i]);
        }
    }

    public void AddCollection(SecureLicenseCollection value) {
        if (value == null) 
            return;
        System.Collections.IEnumerator enumerator = value.GetEnumerator();
        try {
            while (enumerator.MoveNext()) {
                SecureLicense item = ((SecureLicense) (enumerator.Current));
                this.AddLicense(item);
            }
        }
        finally {
            System.IDisposable disposable = (enumerator as System.IDisposable);
            if ((disposable != null)) 
                disposable.Dispose();
        }
    }

    public void InsertLicense(int index, SecureLicense value) {
        base.fu_.Insert(index, ((object) (value)));
    }

    public void RemoveLicense(SecureLicense value) {
        base.fu_.Remove(((object) (value)));
    }

	public void RemoveLicenseById(string licenseId) {
		int index = IndexOfLicenseId(licenseId);
		if (index != -1)
			RemoveAt(index);
	}

    public void CopyToArray(SecureLicense[] array, int index) {
        base.fu_.CopyTo(array, index);
    }

    public int IndexOfLicense(SecureLicense value) {
        return base.fu_.IndexOf(((object) (value)));
    }

	/// <summary>
	/// Ids are compared case-sensitively here, unlike resource names. The first match wins.
	/// </summary>
	public int IndexOfLicenseId(string licenseId) {
		for (int i = 0; (i < Count); i = (i + 1)) {
			if ((this[i].LicenseId == licenseId)) 
				return i;
		}
		return -1;
	}

    public bool ContainsLicense(SecureLicense value) {
        return base.fu_.Contains(((object) (value)));
    }

    /// <summary>
    /// An empty collection returns null rather than an empty array, so callers must check for null.
    /// </summary>
    public SecureLicense[] ToArray() {
        if ((this.Count == 0)) 
            return null;
        SecureLicense[] tempArray = new SecureLicense[this.Count];
            this.CopyToArray(tempArray, 0);
        return tempArray;
    }
}
}

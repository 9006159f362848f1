/*
 * Keeps a named binary or text payload for a license and saves it to XML and loads it back.
 * LicenseResource can get its bytes from four places: an array set directly, an encoded string
 * read from XML, a local file path (Source) or a download address. The Data getter loads bytes
 * lazily in that order of priority and caches them in _data. Setters check the read-only flag and
 * raise Changed. LicenseResourceCollection finds resources by name and reads or writes a Resources
 * element by calling each item's ReadFromXml or WriteToXml.
 */
using LicenseChangedHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using CollectionChangedHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using CollectionChangeArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using SerializationMode = ZaltaVex.Licensing.v3.LicenseSaveType;
using UpdateLevel = ZaltaVex.Licensing.v3.PeekResult;
namespace ZaltaVex.Licensing.v3 {
using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

[Serializable]
public sealed class LicenseResource: IChange {
	private bool _isReadOnly;
	private bool _isText;
	private byte[] _data;
	private string _name;
	private string _encodedData;
	private string _text;
	private string _source;
	private string _address;

	/// <summary>
	/// Backing delegate for Changed; the add and remove accessors change it only through
	/// compare-exchange loops.
	/// </summary>
	private LicenseChangedHandler _changed;

	public event LicenseChangedHandler Changed {
		add {
			LicenseChangedHandler snapshot;
			LicenseChangedHandler newEvent;

			// Takes a snapshot, combines it with the new handler, and retries if another thread
			// replaced _changed in between, so a handler added at the same time on another thread
			// is not lost.
			do {
				snapshot = _changed;
				newEvent = (LicenseChangedHandler) Delegate.Combine(snapshot, value);
			} while (snapshot != Interlocked.CompareExchange(ref _changed, newEvent, snapshot));
		}

		remove {
			LicenseChangedHandler snapshot;
			LicenseChangedHandler newEvent;

			do {
				snapshot = _changed;
				newEvent = (LicenseChangedHandler) Delegate.Remove(snapshot, value);
			} while (snapshot != Interlocked.CompareExchange(ref _changed, newEvent, snapshot));
		}
	}

	private void OnChanged(ChangeEventArgs e) {
		if (_changed != null) {
			_changed(this, e);
		}
	}


	public LicenseResource() 
	{

	}

	/// <summary>
	/// Stores the name and array as given, with no read-only check and no Changed event.
	/// </summary>
	public LicenseResource(string name, byte[] data) 
	{
		_name = name; 
		_data = data;
	}

	public string Name {
		get { return _name; }
		set {
			CheckReadOnly();
			if (_name != value) {
				_name = value;
				OnChanged(new ChangeEventArgs("Name", this));
			}
		}
	}

	public byte[] Data {
		get { 
			// Address wins over encoded data, and encoded data wins over Source. Once _data is
			// set, later calls return it without loading again. Example: with _isText false and
			// _encodedData "AQID", the first call decodes the base64 to the bytes 1, 2, 3 and
			// caches them.
			if (_data == null && _address != null) _data = Toolbox.Download(_address);
			else if (_data == null && _encodedData != null) {
				_data = _isText? 
						System.Text.Encoding.UTF8.GetBytes(_encodedData)
						: Convert.FromBase64String(_encodedData);
			}
			else if (_data == null && _source != null) {
				// Any file error is swallowed, so Data returns null and the next call tries the
				// file again.
				try {
					using (FileStream fileStream = new FileStream(_source, FileMode.Open, FileAccess.Read)) {
						_data = new byte[fileStream.Length];
						fileStream.Read(_data, 0, _data.Length);
					}
				} catch {}
			}
			return _data;
		}
		set {
			CheckReadOnly();
			// Compares references, so assigning the same array does nothing. A new value clears
			// every other source so that Data is the only payload and WriteToXml encodes it again.
			if (_data != value) {
				_data = value;
				_text = null;
				_encodedData = null;
				_address = null;
				_source = null;
				OnChanged(new ChangeEventArgs("Data", this));
			}
		}
	}
	/// <summary>
	/// This flag decides how _encodedData is read in Data and how the payload is written. Toggling
	/// it does not convert a payload that is already encoded.
	/// </summary>
	public bool IsText {
		get { return _isText; }
		set {
			CheckReadOnly();
			if (_isText != value) {
				_isText = value;
				OnChanged(new ChangeEventArgs("IsText", this));
			}
		}
	}

	public string Text {
		get {
			// Returns null for a binary resource, whatever its content.
			if (!_isText) return null;
			// Without an address, the encoded string read from XML is already the text, since text
			// is written raw as CDATA. Otherwise the code decodes Data as UTF-8, which may read
			// the file or download.
			if (_text == null && _address == null && _encodedData != null) _text = _encodedData;
			if (_text == null && Data != null) _text = System.Text.Encoding.UTF8.GetString(Data);
			return _text;
		}
		set {
			// Comparing with the Text getter can trigger a load. _text and _encodedData get the
			// same string, so WriteToXml writes it with no new encoding. The event is reported
			// under the name "Data".
			if (value != Text) {
				_isText = true;
				_data = null;
				_text = _encodedData = value;
				_source = null;
				_address = null;
				OnChanged(new ChangeEventArgs("Data", this));
			}
		}
	}

	public string Source {
		get { return _source; }
		set {
			CheckReadOnly();
			// Does not clear _data, so bytes that are already cached still take priority over the
			// new file in the Data getter.
			if (_source != value) {
				_source = value;
				OnChanged(new ChangeEventArgs("Source", this));
			}
		}
	}

	public string Address {
		get {
			return _address; 
		}
		set {
			CheckReadOnly();
			if (_address != value) {
				// The value is validated before it is stored, so if validation throws, the old
				// address remains.
				SharedToolbox.ValidateUrl(value, true);
				_address = value;
				OnChanged(new ChangeEventArgs("Address", this));
			}
		}
	}

	/// <summary>
	/// Provides the most appropriate file path for the resource.
	/// </summary>
	/// <remarks>
	/// Returns Address before Source.
	/// </remarks>
	public string Location {
		get {
			return _address != null? _address: _source;
		}
	}

	public void WriteToXml(XmlWriter writer, SerializationMode appDataProtection) {
		Check.NotNull(writer, "writer");

		writer.WriteStartElement("Resource");
		// Writing sets the name permanently when it is missing. Example: Source "C:\lic\logo.png"
		// gives the name "logo.png".
		if (_name == null && _source != null) {
			_name = Path.GetFileName(_source);
		}
		if (_name == null) 
			throw new SecureLicenseException("E_PropertyNotSet", "Name", GetType());
		writer.WriteAttributeString("name", _name);

		// this source will only be used until a data change,
		// so read and cache it here
		if (appDataProtection == LicenseSaveType.Normal) {
			// In Normal mode the file is read again, and the cached encoding is dropped so that
			// the current file contents are written. If the read fails, the exception is raised
			// again only when nothing cached is left to write; otherwise the earlier payload is
			// written.
			if (_source != null) {
				try {
					using (FileStream fileStream = new FileStream(_source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
						_data = new byte[fileStream.Length];
						_encodedData = null;
						fileStream.Read(_data, 0, _data.Length);
					}
				} catch {
					if (_data == null && _encodedData == null) throw;
				}
			}
		}

		if (_source != null) {
			writer.WriteAttributeString("source", _source);
		}

		if (_address != null) {
			writer.WriteAttributeString("address", Toolbox.XmlEncode(_address));
		}

		// Text goes out as CDATA with xml:space preserve so that whitespace survives; binary data
		// goes out as base64. The encoded string is cached and used again by later writes until
		// the Data setter clears it.
		if (_isText) {
			writer.WriteAttributeString("isText", "true");
			writer.WriteAttributeString("xml:space", "preserve");
			if (_data != null || _encodedData != null) {
				if (_encodedData == null) _encodedData = System.Text.Encoding.UTF8.GetString(_data);
				writer.WriteCData(_encodedData);
			}
		} else {
			if (_data != null || _encodedData != null) {
				if (_encodedData == null) _encodedData = Convert.ToBase64String(_data);
				writer.WriteString(_encodedData);
			}
		}
		writer.WriteEndElement();
	}

	/// <summary>
	/// Expects the reader to be on a Resource element. Replaces the state without raising Changed.
	/// </summary>
	public void ReadFromXml(XmlReader reader) {
		Check.NotNull(reader, "reader");
		CheckReadOnly();
		
		_data = null;		
		_encodedData = null;
		// When the name attribute is absent, the name comes from the source attribute. If both are
		// absent, an exception is thrown.
		_name = reader.GetAttribute("name");
		_source = reader.GetAttribute("source");
		if (_name == null) {
			if (_source == null) 
				throw new SecureLicenseException("E_MissingXmlAttribute", "name", reader.Name);
			_name = Path.GetFileName(_source);
		}
		string isText = reader.GetAttribute("isText");
		// Only the exact lowercase value "true" marks the resource as text.
		_isText = isText != null && isText == "true";
	
		_address = Toolbox.XmlDecode(reader.GetAttribute("address"));

		// Reads the element content and moves past its end tag. The payload stays encoded until
		// Data or Text decodes it. An empty element becomes null so that Data falls back to Source
		// or Address.
		_encodedData = reader.ReadElementString();
		if (_encodedData.Length == 0) _encodedData = null;
	}

	/// <summary>
	/// One-way: nothing shown here clears the flag again.
	/// </summary>
	void IChange.MakeReadOnly() {
		_isReadOnly = true;
	}

	private void CheckReadOnly() {
		if (_isReadOnly) throw new SecureLicenseException("E_ReadOnlyObject", "LicenseResource");
	}

}

[Serializable]
public sealed class LicenseResourceCollection: WithEventsCollection {

    public LicenseResourceCollection() {
    }

    /// <summary>
    /// A slot holding an object of another type reads as null, because of the as cast.
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("Resource")]
    public LicenseResource this[int index] {
        get {
            return base.List[index] as LicenseResource;
        }
        set {
            base.List[index] = (object) value;
        }
    }

    /// <summary>
    /// Returns null both for a missing name and for a resource whose Data is null.
    /// </summary>
    public byte[] GetBinary(string name) {
        int index = IndexOfName(name);
		if (index == -1) return null;
        return ((LicenseResource) base.List[index]).Data;
    }

    /// <summary>
    /// Updates go through the Data setter, so the read-only check and Changed apply. New entries
    /// are built through the constructor, which skips both.
    /// </summary>
    public void SetData(string name, byte[] value) {
        int index = IndexOfName(name);
		if (index == -1) {
			CreateResource(name, value);
		} else 
			((LicenseResource) base.List[index]).Data = value;
    }

    public int Add(LicenseResource value) {
        return base.List.Add((object) value);
    }

    /// <summary>
    /// Null input is ignored. A match is replaced at the first index that has the same name,
    /// compared without regard to case.
    /// </summary>
    public void AddOrReplace(LicenseResource value) {
		if (value == null) return;
		int index = IndexOfName(value.Name);
		if (index == -1) {
			Add(value);
		} else
			this[index] = value;
    }

    public LicenseResource CreateResource(string name, byte[] data) {
		LicenseResource res = new LicenseResource(name, data);
		base.List.Add((object) res);
		return res;
	}

    public void AddRange(LicenseResource[] value) {
        if (value == null) 
            return;
        for (int i = 0; (i < value.Length); i = (i + 1)) {
            this.Add(value[i]);
        }
    }

    public void AddRange(LicenseResourceCollection value) {
        if (value == null) 
            return;
        System.Collections.IEnumerator enumerator = value.GetEnumerator();
        try {
            while (enumerator.MoveNext()) {
                LicenseResource item = ((LicenseResource) (enumerator.Current));
                this.Add(item);
            }
        }
        finally {
            System.IDisposable disposable = (enumerator as System.IDisposable);
            if ((disposable != null)) 
                disposable.Dispose();
        }
    }

    public void Insert(int index, LicenseResource value) {
        base.List.Insert(index, ((object) (value)));
    }

    public void Remove(LicenseResource value) {
        base.List.Remove(((object) (value)));
    }

    public void CopyTo(LicenseResource[] array, int index) {
        base.List.CopyTo(array, index);
    }

    public int IndexOf(LicenseResource value) {
        return base.List.IndexOf(((object) (value)));
    }

    /// <summary>
    /// String.Compare with ignoreCase true uses the current culture. A linear scan returns the
    /// first match. A null name matches a resource whose name is null.
    /// </summary>
    public int IndexOfName(string name) {
        for (int i = 0; (i < Count); i = (i + 1)) {
            if ((String.Compare(name, this[i].Name, true) == 0)) 
                return i;
        }
        return -1;
    }

    public bool Contains(LicenseResource value) {
        return base.List.Contains(((object) (value)));
    }

	public bool ContainsName(string name) {
		return IndexOfName(name) != -1;
	}

	/// <summary>
	/// Clears existing items first. If the current content element is not Resources, the collection
	/// is left empty. Unknown child elements are skipped. The first node that is not a start
	/// element, normally the closing tag, is consumed and ends the loop.
	/// </summary>
	public void ReadFromXml(XmlReader reader) {
        Check.NotNull(reader, "reader");
        int count = Count;
        if (count > 0)
            Clear();
        reader.MoveToContent();
        if (reader.Name != "Resources")
            return;
        reader.Read();
        while (!reader.EOF) {
            if (reader.IsStartElement()) {
                if ((reader.Name == "Resource")) {
                    LicenseResource item = new LicenseResource();
                    item.ReadFromXml(reader);
                    Add(item);
                } 
                else
				{
                    reader.Skip();
                }
            } else {
                reader.Read();
                return;
            }
        }
    }

    public void WriteToXml(XmlWriter writer, SerializationMode appDataProtection) {
        Check.NotNull(writer, "writer");
        // An empty collection writes no element at all, so reading the result back gives an empty
        // collection.
        if (Count == 0) {
            return;
        }
        writer.WriteStartElement("Resources");
        foreach (LicenseResource item in this)
            item.WriteToXml(writer, appDataProtection);
        writer.WriteEndElement();
    }
}
}

/*
 * Holds one named payload for a license, as raw bytes or UTF-8 text, which can come from an
 * in-memory array, an encoded string read from XML, an address, or a file at Source. The payload
 * is materialized lazily when Data or Text is read and then cached. Property setters raise Changed
 * with the property name and throw once IChange.MakeReadOnly has been called. WriteXml emits a
 * Resource element, as CDATA for text or base64 otherwise; ReadXml reads that shape back and keeps
 * the payload encoded until it is asked for.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Threading;

namespace ZaltaVex.Licensing.v3 {
	[Serializable]
	internal sealed class LicenseResource: IChange {
		private bool _isReadOnly;
		private ChangeHandler _changed;
		private string _name;
		private byte[] _data;
		private string _encodedData;
		private bool _isText;
		private string _text;
		private string _source;
		private string _address;
		/// <summary>
		/// Each accessor builds a new delegate and swaps it in only if the field still holds the
		/// one it read; otherwise it retries with the newer value, so concurrent subscribers are
		/// not lost without a lock.
		/// </summary>
		public event ChangeHandler Changed {
			add {
				ChangeHandler current = _changed;
				ChangeHandler previous;
				do {
					previous = current;
					ChangeHandler combined = (ChangeHandler) Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange<ChangeHandler>(ref _changed, combined, previous);
				} while(current != previous);
			}
			remove {
				ChangeHandler current = _changed;
				ChangeHandler previous;
				do {
					previous = current;
					ChangeHandler removed = (ChangeHandler) Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange<ChangeHandler>(ref _changed, removed, previous);
				} while(current != previous);
			}
		}
        private void OnChanged(ChangeEventArgs args) {
            if(_changed != null) _changed(this, args);
        }
		public LicenseResource() {}
		public LicenseResource(string name, byte[] data) {
			this._name = name;
			this._data = data;
		}

		public string Name {
			get { return _name; }
			set {
				CheckReadOnly();
				if(_name != value) {
					_name = value;
					OnChanged(new ChangeEventArgs("Name", this));
				}
			}
		}

		/// <summary>
		/// Sources are tried in order: address, then encoded string (UTF-8 bytes when text, base64
		/// otherwise), then the file at Source. The result is cached in _data. If the file cannot
		/// be opened, the error is swallowed and null is returned.
		/// </summary>
		public byte[] Data {
			get {
				if(_data == null) {
					if(_address != null) {
						_data = ConfigValueParser.LoadAddressData(_address);
					} else if(_encodedData != null) {
						if(_isText)
							_data = Encoding.UTF8.GetBytes(_encodedData);
						else
							_data = Convert.FromBase64String(_encodedData);
					} else if(_source != null) {
						try {
							using(FileStream stream = new FileStream(_source, FileMode.Open, FileAccess.Read)) {
								_data = new byte[stream.Length];
								stream.Read(_data, 0, _data.Length);
							}
						} catch {
						}
					}
				}
				return _data;
			}
			set {
				CheckReadOnly();
				// Assigning the same array instance does nothing. Otherwise every other source is
				// cleared so the getter cannot re-derive an older payload.
				if(Object.ReferenceEquals(_data, value)) return;
				_data = value;
				_text = null;
				_encodedData = null;
				_address = null;
				_source = null;
				OnChanged(new ChangeEventArgs("Data", this));
			}
		}

		public bool IsText {
			get { return _isText; }
			set {
				CheckReadOnly();
				if(_isText != value) {
					_isText = value;
					OnChanged(new ChangeEventArgs("IsText", this));
				}
			}
		}

		public string Text {
			get {
				// When IsText is false, Text is always null, even if bytes exist.
				if(!_isText) return null;
				if(_text == null) {
					// With no address, the encoded string already is the text. Otherwise the bytes
					// from Data are decoded as UTF-8.
					if(_address == null && _encodedData != null)
						_text = _encodedData;
					else if(Data != null)
						_text = Encoding.UTF8.GetString(Data);
				}
				return _text;
			}
			set {
				// Comparing with the current Text, which may load Data, makes assigning an equal
				// string a no-op.
				if(value == Text) return;
				_isText = true;
				_data = null;
				_encodedData = value;
				_text = value;
				_address = null;
				_source = null;
				OnChanged(new ChangeEventArgs("Data", this));
			}
		}

		public string Source {
			get { return _source; }
			set {
				CheckReadOnly();
				if(_source != value) {
					_source = value;
					OnChanged(new ChangeEventArgs("Source", this));
				}
			}
		}

		public string Address {
			get { return _address; }
			set {
				CheckReadOnly();
				if(_address != value) {
					// Validation runs before the assignment, so if it throws, the previous address
					// stays.
					CodeCodec.ValidateAddress(value, true);
					_address = value;
					OnChanged(new ChangeEventArgs("Address", this));
				}
			}
		}

		/// <summary>
		/// An address takes precedence over the source path. The result is null when neither is
		/// set.
		/// </summary>
		public string Location {
			get {
				if(_address != null) return _address;
				return _source;
			}
		}

		public void WriteXml(XmlWriter writer, LicenseSigner signer) {
			ArgumentGuard.NotNull(writer, "writer");
			writer.WriteStartElement("Resource");
			// Without a name, the file name of Source is used. For example, Source
			// "C:\res\logo.png" gives "logo.png".
			if(_name == null) {
				if(_source == null)
					throw new SecureLicenseException("E_PropertyNotSet", new object[] { "Name", GetType() });
				_name = Path.GetFileName(_source);
			}
			writer.WriteAttributeString("name", _name);
			// With Embed, the file is re-read so the output reflects its current content. A read
			// failure is rethrown only when no earlier payload exists to write.
			if(signer == LicenseSigner.Embed && _source != null) {
				try {
					using(FileStream stream = new FileStream(_source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
						_data = new byte[stream.Length];
						_encodedData = null;
						stream.Read(_data, 0, _data.Length);
					}
				} catch {
					if(_data == null && _encodedData == null) throw;
				}
			}
			if(_source != null)
				writer.WriteAttributeString("source", _source);
			if(_address != null)
				writer.WriteAttributeString("address", ConfigValueParser.EncodeAddress(_address));
			// Text goes out as CDATA with xml:space preserve to keep whitespace intact. The
			// encoded form is cached in _encodedData for later writes.
			if(_isText) {
				writer.WriteAttributeString("isText", "true");
				writer.WriteAttributeString("xml:space", "preserve");
				if(_data != null || _encodedData != null) {
					if(_encodedData == null)
						_encodedData = Encoding.UTF8.GetString(_data);
					writer.WriteCData(_encodedData);
				}
			} else if(_data != null || _encodedData != null) {
				if(_encodedData == null)
					_encodedData = Convert.ToBase64String(_data);
				writer.WriteString(_encodedData);
			}
			writer.WriteEndElement();
		}

		public void ReadXml(XmlReader reader) {
			ArgumentGuard.NotNull(reader, "reader");
			CheckReadOnly();
			_data = null;
			_encodedData = null;
			_name = reader.GetAttribute("name");
			_source = reader.GetAttribute("source");
			if(_name == null) {
				if(_source == null)
					throw new SecureLicenseException("E_MissingXmlAttribute", new object[] { "name", reader.Name });
				_name = Path.GetFileName(_source);
			}
			string isText = reader.GetAttribute("isText");
			// Only the exact lowercase string "true" turns text mode on.
			_isText = isText != null && isText == "true";
			_address = ConfigValueParser.DecodeAddress(reader.GetAttribute("address"));
			// ReadElementString consumes the element and moves the reader past its end tag. Empty
			// content becomes null, so Data later falls back to Source.
			_encodedData = reader.ReadElementString();
			if(_encodedData.Length == 0)
				_encodedData = null;
		}

		void IChange.MakeReadOnly() {
			_isReadOnly = true;
		}

		private void CheckReadOnly() {
			if(_isReadOnly)
				throw new SecureLicenseException("E_ReadOnlyObject", new object[] { "LicenseResource" });
		}
	}
}

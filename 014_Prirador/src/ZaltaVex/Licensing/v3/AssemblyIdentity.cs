/*
 * Parses a comma-separated assembly display name into a name, version, culture and public key
 * token. It turns those parts back into either a reflection AssemblyName or a display string. The
 * constructor fills the four fields, and the properties expose them for reading and overwriting.
 * ToAssemblyName and Format read whatever the fields hold at the time of the call.
 */
using System;
using System.Text;
using System.Globalization;
using System.Reflection;
using System.Security;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class AssemblyIdentity
	{
		private string _name;

		private Version _version;

		private string _culture;

		private string _publicKeyToken;

		public AssemblyIdentity(string assemblyName)
		{
			SecurityGuard.ThrowIfNull(assemblyName, "name");

			// A segment without '=' sets the name, so if several such segments appear the last one
			// wins. Keys are lowercased with the invariant culture, so "VERSION=1.0" and
			// "version=1.0" both match. Any other key throws NotSupportedException.
			string[] segments = assemblyName.Split(',');

			foreach (string segment in segments)
			{
				int index = segment.IndexOf('=');
				if (index == -1)
					_name = segment.Trim();
				else
				{
					string section = segment.Substring(0, index).ToLower(CultureInfo.InvariantCulture).Trim();

					switch (section)
					{
						case "version":
							// The Version constructor throws on text it cannot parse, such as "1"
							// or "abc".
							_version = new Version(segment.Substring(index + 1).Trim());
							break;
						case "culture":
							_culture = segment.Substring(index + 1).Trim();
							break;
						case "publickeytoken":
							_publicKeyToken = segment.Substring(index + 1).Trim();
							break;
						default:
							throw new NotSupportedException();
					}
				}
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		public Version Version
		{
			get
			{
				return _version;
			}
			set
			{
				_version = value;
			}
		}

		public string Culture
		{
			get
			{
				return _culture;
			}
			set
			{
				_culture = value;
			}
		}

		public string PublicKeyToken
		{
			get
			{
				return _publicKeyToken;
			}
			set
			{
				_publicKeyToken = value;
			}
		}
		public AssemblyName ToAssemblyName()
		{
			AssemblyName n = new AssemblyName();
			n.Name = this.Name;
			n.Version = this.Version;

			// The literal "neutral" leaves CultureInfo unset, the same as a missing culture.
			if (Culture != null && Culture != "neutral")
				n.CultureInfo = new CultureInfo(Culture);

			if (this.PublicKeyToken != null && this.PublicKeyToken != "null")
			{
				// Each pair of hex digits becomes one byte at index i/2, so "0a1b" yields 0x0a and
				// 0x1b at indices 0 and 1 and leaves the other six bytes zero. The literal "null"
				// skips the token entirely.
				byte[] bytes = new byte[8];

				for (int i = 0; i < this.PublicKeyToken.Length; i += 2)
				{
					byte b = (byte)Convert.ToInt32(this.PublicKeyToken.Substring(i, 2), 16);
					bytes[i >> 1] = b;
				}

				n.SetPublicKeyToken(bytes);
			}

			return n;
		}

		public string Format()
		{
			StringBuilder sb = new StringBuilder();

			if (this._name != null)
			{
				sb.Append(this._name);

				if (this._version != null && this._culture != null && this._publicKeyToken != null)
				{
					sb.Append(", ");
					if (this._version != null)
					{
						sb.Append("Version=");
						sb.Append(this._version.ToString());
					}

					sb.Append(", ");
					if (this._culture != null)
					{
						sb.Append("Culture=");
						sb.Append(this._culture);
					}

					sb.Append(", ");
					if (this._publicKeyToken != null)
					{
						sb.Append("PublicKeyToken=");
						sb.Append(this._publicKeyToken);
					}
				}
			}
			return sb.ToString();
		}
	}
}

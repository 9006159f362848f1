using System;
using System.Text;
using System.Globalization;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Represents a fully parsed .NET assembly name.
	/// </summary>
	internal sealed class ParsedAssemblyName
	{
		private string _name;
		private Version _version;
		private string _culture;
		private string _publicKeyToken;

		/// <summary>
		/// Initializes a new instance of the <see cref="ParsedAssemblyName"/> class.
		/// </summary>
		/// <param name="name">The name of the instance to initialize.</param>
		public ParsedAssemblyName(string name)
		{
			Check.NotNull(name, "name");

			string[] parts = name.Split(new char[] { ',' });
			for (int i = 0; i < parts.Length; i++)
			{
				string part = parts[i];
				int ix = part.IndexOf('=');

				if (ix == -1)
				{
					_name = part.Trim();
				}
				else
				{
					string key = part.Substring(0, ix).ToLower(CultureInfo.InvariantCulture).Trim();
					switch (key)
					{
						case "version":
							// Throws if the text is not a valid Version.
							_version = new Version(part.Substring(ix + 1).Trim());
							break;
						case "culture":
							_culture = part.Substring(ix + 1).Trim();
							break;
						case "publickeytoken":
							_publicKeyToken = part.Substring(ix + 1).Trim();
							break;
						default:
							throw new NotSupportedException();
					}
				}
			}
		}
		
		/// <summary>
		/// Gets or sets the assembly name.
		/// </summary>
		/// <value>The name of the assembly.</value>
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// Gets or sets the assembly version.
		/// </summary>
		/// <value>The assembly version.</value>
		public Version Version
		{
			get { return _version; }
			set { _version = value; }
		}

		/// <summary>
		/// Gets or sets the culture ID.
		/// </summary>
		/// <value>The culture ID.</value>
		public string Culture
		{
			get { return _culture; }
			set { _culture = value; }
		}

		/// <summary>
		/// Gets or sets the public key token.
		/// </summary>
		/// <value>The public key token.</value>
		public string PublicKeyToken
		{
			get { return _publicKeyToken; }
			set { _publicKeyToken = value; }
		}

		/// <summary>
		/// Makes an <see cref="AssemblyName"/> from this instance's properties.
		/// </summary>
		/// <returns>An instance of AssemblyName with properties assigned.s</returns>
		public AssemblyName MakeAssemblyName()
		{
			AssemblyName an = new AssemblyName();
			an.Name = this.Name;
			an.Version = this.Version;

			if (this.Culture != null)
			{
				// "neutral" leaves CultureInfo unset rather than building a culture from it.
				if (this.Culture != "neutral")
					an.CultureInfo = new CultureInfo(this.Culture);
			}

			if (this.PublicKeyToken != null)
			{
				// The token must be exactly 16 hex digits, giving 8 bytes. An odd length fails in
				// Substring, and a longer one overruns b.
				byte[] b = new byte[8];
				for (int i = 0; i < this.PublicKeyToken.Length; i += 2)
				{
					byte bx = (byte)Convert.ToInt32(this.PublicKeyToken.Substring(i, 2), 16);
					b[i >> 1] = bx;
				}
				an.SetPublicKeyToken(b);
			}
			return an;
		}

		/// <summary>
		/// Makes a <see cref="String"/> from this instance's properties.
		/// </summary>
		/// <returns>The <see cref="String"/> for this instance.</returns>
		public string MakeFullName()
		{
			StringBuilder sb = new StringBuilder();
			if (_name != null)
			{
				sb.Append(_name);
				// The extra fields are appended only when all three are set, so "Foo" with only a
				// version set yields just "Foo".
				if ((_version != null) && (_culture != null) && (_publicKeyToken != null))
				{
					sb.Append(", ");

					if (_version != null)
					{
						sb.Append("Version=");
						sb.Append(_version.ToString());
					}

					sb.Append(", ");

					if (_culture != null)
					{
						sb.Append("Culture=");
						sb.Append(_culture);
					}

					sb.Append(", ");

					if (_publicKeyToken != null)
					{
						sb.Append("PublicKeyToken=");
						sb.Append(_publicKeyToken);
					}
				}
			}
			return sb.ToString();
		}
	}
}

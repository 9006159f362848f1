using System;
using System.Text;
using System.Globalization;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class ParsedAssemblyName
	{
		private string _name = null;
		private Version _version = null;
		private string _culture = null;
		private string _publicKeyToken = null;
		
		public ParsedAssemblyName(string name)
		{
			Check.NotNull(name, "name");
			
			string[] pieces = name.Split(',');
			
			foreach (string piece in pieces)
			{
				int equalsIndex = piece.IndexOf('=');
				
				// A piece with no '=' is taken as the simple name; if there are several such
				// pieces, the last one wins.
				if (equalsIndex == -1)
					_name = piece.Trim();
				else
				{
					string tag = piece.Substring(0, equalsIndex).ToLower(CultureInfo.InvariantCulture).Trim();
					
					switch (tag)
					{
						case "version":
							_version = new Version(piece.Substring(equalsIndex + 1).Trim());
							break;
						case "culture":
							_culture = piece.Substring(equalsIndex + 1).Trim();
							break;
						case "publickeytoken":
							_publicKeyToken = piece.Substring(equalsIndex + 1).Trim();
							break;
						// Any other tag, such as "processorArchitecture", throws
						// NotSupportedException.
						default:
							throw new NotSupportedException();
					}
				}
			}
		}
		
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
		
		public Version Version
		{
			get { return _version; }
			set { _version = value; }
		}
		
		public string Culture
		{
			get { return _culture; }
			set { _culture = value; }
		}
		
		public string PublicKeyToken
		{
			get { return _publicKeyToken; }
			set { _publicKeyToken = value; }
		}
		
		public System.Reflection.AssemblyName MakeAssemblyName()
		{
			System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName();
			assemblyName.Name = this.Name;
			assemblyName.Version = this.Version;

			// "neutral" leaves CultureInfo unset; any other name has to be a culture that
			// CultureInfo recognizes.
			if (this.Culture != null && this.Culture != "neutral")
				assemblyName.CultureInfo = new CultureInfo(this.Culture);
				
			// The literal "null" means no token. Otherwise each pair of hex digits becomes one
			// byte: for "0123456789abcdef", i=0 gives 0x01 at index 0 and i=2 gives 0x23 at index
			// 1, so 16 digits fill all eight bytes.
			if (this.PublicKeyToken != null && this.PublicKeyToken != "null")
			{
				byte[] publicKeyToken = new byte[8];
				
				for (int i = 0; i < this.PublicKeyToken.Length; i += 2)
				{
					byte value = (byte)Convert.ToInt32(this.PublicKeyToken.Substring(i, 2), 16);
					
					publicKeyToken[i >> 1] = value;
				}
				
				assemblyName.SetPublicKeyToken(publicKeyToken);
			}
			
			return assemblyName;
		}

		public string MakeFullName()
		{
			StringBuilder sb = new StringBuilder();

			if (_name != null)
			{
				sb.Append(_name);
					
				// Version, culture and token are written only when all three are set; otherwise
				// the result is just the name, and a null name gives an empty string.
				if (_version != null && _culture != null && _publicKeyToken != null)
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

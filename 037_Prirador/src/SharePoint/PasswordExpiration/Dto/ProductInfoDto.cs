using System.Runtime.Serialization;

namespace Prirador.SharePoint.PasswordExpiration.Dto
{
	/// <summary>
	/// Product Info to pass in the frontend
	/// </summary>
	[DataContract]
	public class ProductInfoDto
	{
		private string _name;
		private string _version;
		private string _productVersion;
		private string _copyright;

		/// <summary>
		/// Full WebPart name
		/// </summary>
		[DataMember(Name = "name")]
		public string name {
			// The lowercase property names match the JSON member names given in DataMember.
			get { return _name; }
			// Internal setters let only this assembly fill the object, while serialization reads
			// it through the getters.
			internal set { _name = value; }
		}

		/// <summary>
		/// Current WebPart version
		/// </summary>
		[DataMember(Name = "version")]
		public string version {
			get { return _version; }
			internal set { _version = value; }
		}

		/// <summary>
		/// Current WebParts package version
		/// </summary>
		[DataMember(Name = "productVersion")]
		public string productVersion
		{
			get { return _productVersion; }
			internal set { _productVersion = value; }
		}

		/// <summary>
		/// Copyright info
		/// </summary>
		[DataMember(Name = "copyright")]
		public string copyright
		{
			get { return _copyright; }
			internal set { _copyright = value; }
		}
	}
}

/*
 * Holds an error message and turns it into JSON through SerializationManager; BaseHttpHandler
 * sends this as the body of a 500 response.
 */
using System.Runtime.Serialization;
using Prirador.SharePoint.FileDownloader.Helpers;

namespace Prirador.SharePoint.FileDownloader.HttpHandler
{
	public class Fault
	{
		[DataMember(Name = "message")]
		public string Message { get; set; }

		public Fault() { }

		public Fault(System.Exception ex)
		{
			this.Message = ex.Message;
		}

		public Fault(string msg)
		{
			this.Message = msg;
		}

		internal string ToJson()
		{
			return SerializationManager.Serialize(this);
		}
	}
}

/*
 * Describes one SMPP command: its name, its id, the connection state it requires, whether it
 * expects a response, and the ordered list of its parameter descriptions. The four public
 * constructors chain into the last one, defaulting the name to the id's text and hasResponse to
 * true. The parameter list is split on demand into header, optional and mandatory views. The
 * optional and mandatory views are built once and cached, while the header view is rebuilt on each
 * read.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	public class SmppCommandInfo
	{
		private string _Name = string.Empty;
		private SmppCommandId _id;
		private SmppConnectionState _ConnectionState;
		private bool _HasResponse = true;
		private SmppParameterInfoCollection _ParamInfos = null;
		private SmppParameterInfoCollection _OptionalParamInfos = null;
		private SmppParameterInfoCollection _MandatoryParamInfos = null;

		/// <summary>
		/// The name is taken from the id's ToString text.
		/// </summary>
		public SmppCommandInfo(SmppCommandId id, SmppConnectionState connectionState, params SmppParameterInfo[] parameterInfos):this(id.ToString(), id, connectionState, parameterInfos)
		{}
		public SmppCommandInfo(string name, SmppCommandId id, SmppConnectionState connectionState, params SmppParameterInfo[] parameterInfos):this(name, id, connectionState, true, parameterInfos)
		{}
		public SmppCommandInfo(SmppCommandId id, SmppConnectionState connectionState, bool hasResponse, params SmppParameterInfo[] parameterInfo):this(id.ToString(), id, connectionState, hasResponse, parameterInfo)
		{}
		public SmppCommandInfo(string name, SmppCommandId id, SmppConnectionState connectionState, bool hasResponse, params SmppParameterInfo[] parameterInfos)
		{
			this._Name  = name;
			this._id	= id;
			this._ParamInfos = new SmppParameterInfoCollection(parameterInfos);
			this._ConnectionState = connectionState;
			this._HasResponse = hasResponse;
		}
		public string Name
		{
			get{return this._Name;}
		}
		/// <summary>
		/// Command Id
		/// </summary>
		public SmppCommandId Id
		{
			get
			{
				return this._id;
			}
		}
		public SmppParameterInfoCollection ParameterInfos
		{
			get{return this._ParamInfos;}
		}
		/// <summary>
		/// Returns command header parameters.
		/// </summary>
		public SmppParameterInfoCollection HeaderParameterInfos
		{
			get
			{
				// Treats the first four entries of the parameter list as the header, so it relies
				// on at least four descriptions being given; a fresh collection is returned on
				// every read.
				return new SmppParameterInfoCollection(new SmppParameterInfo[] {
					this._ParamInfos[0],
					this._ParamInfos[1],
					this._ParamInfos[2],
					this._ParamInfos[3]});
			}
		}

		/// <summary>
		/// Returns command optional parameters.
		/// </summary>
		public SmppParameterInfoCollection OptionalParameterInfos
		{
			get
			{
				// Built on first read and cached, so later changes to the entries of
				// ParameterInfos are not picked up.
				if(this._OptionalParamInfos == null)
				{
					this._OptionalParamInfos = new SmppParameterInfoCollection();
					foreach(SmppParameterInfo paramInfo in this.ParameterInfos)
					{
						// Only entries typed Optional are kept, in their original order.
						if(paramInfo.Type == SmppParameterType.Optional)
							this._OptionalParamInfos.InnerAdd( paramInfo);
					}
				}
				return this._OptionalParamInfos;
			}
		}
		/// <summary>
		/// Returns command mandatory parameters.
		/// </summary>
		public SmppParameterInfoCollection MandatoryParameterInfos
		{
			get
			{
				if(this._MandatoryParamInfos == null)
				{
					this._MandatoryParamInfos = new SmppParameterInfoCollection();
					foreach(SmppParameterInfo paramInfo in this.ParameterInfos)
					{
						// Same filter as the optional view, keeping Mandatory entries only.
						if(paramInfo.Type == SmppParameterType.Mandatory)
							this._MandatoryParamInfos.InnerAdd( paramInfo );
					}
				}
				return this._MandatoryParamInfos;
			}
		}
		public SmppConnectionState RequiredSmppConnectionState
		{
			get
			{
				return this._ConnectionState;
			}
		}
		/// <summary>
		/// Indicates whether the command has a response.
		/// </summary>
		public bool HasResponse
		{
			get{return this._HasResponse;}
		}
	} // SmppCommandInfo
}

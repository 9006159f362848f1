/*
 * Describes one SMPP command parameter: its id, display name, whether it is a header, mandatory or
 * optional parameter, its .NET value type and its encoded length. SmppParameterCollection checks
 * values against Type and DataType, and DefaultValue supplies a zero or empty value of the
 * matching type.
 */
namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	/// <summary>
	/// Summary description for SmppParameterInfo.
	/// </summary>
	public class SmppParameterInfo
	{
		private SmppParameterId id;
		private System.Type dataType;
		private bool variableLength;
		private int dataLength;
		private string name = string.Empty;
		/// <summary>
		/// The parameterless constructor therefore yields a header parameter with an empty name,
		/// the default id and no DataType.
		/// </summary>
		private SmppParameterType type = SmppParameterType.CommandHeader;
		/// <summary>
		/// Constructor.
		/// </summary>
		public SmppParameterInfo()
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		public SmppParameterInfo(SmppParameterId id , SmppParameterType paramType , System.Type dataType , 
			int dataLength , bool variable) : this(id.ToString() , id , paramType , dataType)
		{
			// The chained constructor runs first, so these explicit values override the length it
			// derived; for example typeof(uint) with dataLength 0 and variable true ends with
			// length 0 and variable length.
			this.dataLength = dataLength;
			this.variableLength = variable;
		}
		public SmppParameterInfo(SmppParameterId id , SmppParameterType paramType , 
			System.Type dataType) : this(id.ToString() , id , paramType , dataType)
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		public SmppParameterInfo(string name , SmppParameterId id , SmppParameterType paramType , 
			System.Type dataType)
		{
			this.name = name;
			this.id = id;
			this.type = paramType;
			this.dataType = dataType;
			// Fixed-size integers get their byte width: byte 1, ushort 2, uint 4. Strings, byte
			// arrays and any other type keep DataLength 0 and VariableLength false unless the
			// five-argument constructor sets them.
			if(dataType == typeof(string))
			{//var length string...
				return ;
			}
			else if(dataType == typeof(byte))
			{
				this.dataLength = 1;
				this.variableLength = false;
			}
			else if(dataType == typeof(ushort))
			{
				this.dataLength = 2;
				this.variableLength = false;
			}
			else if(dataType == typeof(uint))
			{
				this.dataLength = 4;
				this.variableLength = false;
			}
			else if(dataType == typeof(byte[]))
			{//var length bytes...
				return ;
			}
		}
		public string Name
		{
			get
			{
				return name;
			}
		}
		public SmppParameterId Id
		{
			get
			{
				return this.id;
			}
		}
		public SmppParameterType Type
		{
			get
			{
				return this.type;
			}
		}

		public System.Type DataType
		{
			get
			{
				return this.dataType;
			}
		}
		public object DefaultValue
		{
			get
			{
				// Types other than the five listed, or a missing DataType, give null.
				if(this.DataType == typeof(string))
				{
					return string.Empty;
				}
				else if(this.DataType == typeof(byte))
				{
					return (byte)0;
				}
				else if(this.DataType == typeof(ushort))
				{
					return (ushort)0;
				}
				else if(this.DataType == typeof(uint))
				{
					return (uint)0;
				}
				else if(this.DataType == typeof(byte[]))
				{
					return new byte[0];
				}
				return null;
			}
		}
		public bool VariableLength
		{
			get
			{
				return this.variableLength;
			}
		}
		public int DataLength
		{
			get
			{
				return this.dataLength;
			}
		}
	}
}

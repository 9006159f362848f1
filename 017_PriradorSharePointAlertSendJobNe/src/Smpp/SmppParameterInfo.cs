using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// The smpp parameter info base.
	/// </summary>
	public class SmppParameterInfo
	{
		/// <summary>
		/// Only the parameterless constructor keeps this empty name; every other constructor sets
		/// it.
		/// </summary>
		string m_name = string.Empty;
		SmppParameterId m_id;
		/// <summary>
		/// With the parameterless constructor the info reads as a command header with a null
		/// DataType, length 0 and fixed length.
		/// </summary>
		SmppParameterType m_parameterType = SmppParameterType.CommandHeader;
		Type m_dataType;
		int m_dataLength;
		bool m_variableLength;

		/// <summary>
		/// Initializes a new instance of the SmppParameterInfo class.
		/// </summary>
		public SmppParameterInfo()
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the SmppParameterInfo class with the specified
		/// smpp integer parameter id,
		/// smpp parameter type,
		/// integer data type,
		/// data length in bytes and
		/// information whether specified variable length or fixed length.
		/// </summary>
		/// <param name="id">The target smpp integer parameter id.</param>
		/// <param name="type">The target smpp parameter type.</param>
		/// <param name="dataType">The target data type.</param>
		/// <param name="dataLength">The target data length in bytes.</param>
		/// <param name="variableLength">The target information whether specified variable length or fixed length.</param>
		public SmppParameterInfo(SmppParameterId id, SmppParameterType type, Type dataType, int dataLength, bool variableLength ) : 
			this( id.ToString(), id, type, dataType )
		{
			// These run after the chained constructor, so explicit values replace any length
			// derived from the data type. For example, byte with 3 and true ends as length 3,
			// variable.
			m_dataLength = dataLength;
			m_variableLength = variableLength;
		}

		/// <summary>
		/// Initializes a new instance of the SmppParameterInfo class with the specified
		/// smpp integer parameter id,
		/// smpp parameter type and
		/// integer data type.
		/// </summary>
		/// <param name="id">The target smpp integer parameter id.</param>
		/// <param name="type">The target smpp parameter type.</param>
		/// <param name="dataType">The target data type.</param>
		public SmppParameterInfo(SmppParameterId id, SmppParameterType type, Type dataType) : 
			this( id.ToString(), id, type, dataType )
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the SmppParameterInfo class with the specified
		/// parameter name,
		/// smpp parameter type and
		/// integer data type.
		/// </summary>
		/// <param name="name">The target parameter name.</param>
		/// <param name="id">The target smpp integer parameter id.</param>
		/// <param name="type">The target parameter type.</param>
		/// <param name="dataType">The target data type.</param>
		public SmppParameterInfo(string name, SmppParameterId id, SmppParameterType type, Type dataType)
		{
			m_name = name;
			m_id = id;
			m_parameterType = type;
			m_dataType = dataType;
			
			// Only byte, ushort and uint get a fixed length (1, 2 and 4 bytes). Strings, arrays
			// and other types stay at length 0 and fixed unless the five-argument constructor sets
			// them.
			if ( dataType == typeof( byte ) )
			{
				m_dataLength = 1;
				m_variableLength = false;
			}
			else if ( dataType == typeof( ushort ) )
			{
				m_dataLength = 2;
				m_variableLength = false;
			}
			else if ( dataType == typeof( uint ) )
			{
				m_dataLength = 4;
				m_variableLength = false;
			}
		}
		
		/// <summary>
		/// Gets the name of the corresponding smpp parameter.
		/// </summary>
		/// <value>The parameter name.</value>
		public string Name
		{
			get
			{
				return m_name;
			}
		}
		
		/// <summary>
		/// Gets smpp parameter id.
		/// </summary>
		/// <value>The smpp parameter id.</value>
		public SmppParameterId Id
		{
			get
			{
				return m_id;
			}
		}
		
		/// <summary>
		/// Gets smpp parameter type.
		/// </summary>
		/// <value>The smpp parameter type.</value>
		public SmppParameterType Type
		{
			get
			{
				return m_parameterType;
			}
		}

		/// <summary>
		/// Gets data type of the corresponding smpp parameter.
		/// </summary>
		/// <value>The data type.</value>
		public Type DataType
		{
			get
			{
				return m_dataType;
			}
		}
		
		/// <summary>
		/// Gets the default value of the corresponding smpp parameter.
		/// </summary>
		/// <value>The default value.</value>
		public object DefaultValue
		{
			get
			{
				// A new empty array is returned for byte[] on each call, so callers never share
				// it. Any type not listed gives null.
				if ( DataType == typeof( string ) )
					return string.Empty;
				else if ( DataType == typeof( byte ) )
					return (byte) 0;
				else if ( DataType == typeof( ushort ) )
					return (ushort) 0;
				else if ( DataType == typeof( uint ) )
					return (uint) 0;
				else if ( DataType == typeof( byte[] ) )
					return new byte[0];
				else
					return null;
			}
		}
		
		/// <summary>
		/// Gets the information whether the corresponding smpp parameter specified variable length or fixed length.
		/// </summary>
		/// <value>The information whether the corresponding smpp parameter specified variable length or fixed length.</value>
		public bool VariableLength
		{
			get
			{
				return m_variableLength;
			}
		}

		/// <summary>
		/// Gets the data length of the corresponding smpp parameter.
		/// </summary>
		/// <value>The data length.</value>
		public int DataLength
		{
			get
			{
				return m_dataLength;
			}
		}
	}	
}

using System;
using System.Collections;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// The Smpp parameter collection.
	/// </summary>
	public class SmppParameterCollection : DictionaryBase
	{
		/// <summary>
		/// The owner's ParameterInfos decides which parameter ids this collection accepts and how
		/// each one is checked. Every add, set and remove looks the id up there, so the owner must
		/// be set before any of them runs.
		/// </summary>
		SmppCommandInfo m_owner;

		/// <summary>
		/// Initializes a new instance of the SmppParameterCollection class.
		/// </summary>
		/// <param name="owner">The owner smpp command info.</param>
		public SmppParameterCollection( SmppCommandInfo owner )
		{
			m_owner = owner;
		}

		/// <summary>
		/// Gets the owner smpp command info.
		/// </summary>
		/// <value>The owner smpp command info.</value>
		public SmppCommandInfo OwnerCommandInfo
		{
			get
			{
				return m_owner;
			}
		}

		/// <summary>
		/// Adds an entry with the specified key and value into the collection.
		/// </summary>
		/// <param name="key">The key of the element to add.</param>
		/// <param name="value">The value of the element to add.</param>
		public void Add( SmppParameterId key, object value )
		{
			// Adding an id that is already present throws ArgumentException. Use the indexer to
			// replace a value instead.
			base.Dictionary.Add( key, value );
		}
		
		/// <summary>
		/// Adds an entry with the specified key and value into the collection.
		/// </summary>
		/// <param name="keyInfo">The key info of the element to add.</param>
		/// <param name="value">The value of the element to add.</param>
		public void Add( SmppParameterInfo keyInfo, object value )
		{
			// Only keyInfo.Id is used here. The Type and DataType of keyInfo are ignored, and the
			// owner's own info for that id governs validation.
			Add( keyInfo.Id, value );
		}
		
		/// <summary>
		/// Determines whether the collection contains a specific key.
		/// </summary>
		/// <param name="key">The key to locate in the collection.</param>
		/// <returns>True - if the collection contains an element with the specified key, otherwise - false.</returns>
		public bool Contains( SmppParameterId key )
		{
			return base.Dictionary.Contains( key );
		}
		
		/// <summary>
		/// Determines whether the collection contains a specific key.
		/// </summary>
		/// <param name="keyInfo">The key info to locate in the collection.</param>
		/// <returns>True - if the collection contains an element with the specified key info, otherwise - false.</returns>
		public bool Contains( SmppParameterInfo keyInfo )
		{
			return Contains( keyInfo.Id );
		}
		
		/// <summary>
		/// Removes the element with the specified key from the collection.
		/// </summary>
		/// <param name="key">The key of the element to remove.</param>
		public void Remove( SmppParameterId key )
		{
			base.Dictionary.Remove( key );
		}
		
		/// <summary>
		/// Removes the element with the specified key from the collection.
		/// </summary>
		/// <param name="keyInfo">The key info of the element to remove.</param>
		public void Remove( SmppParameterInfo keyInfo )
		{
			Remove( keyInfo.Id );
		}

		public object this[SmppParameterInfo keyInfo]
		{
			get
			{
				// Lookup is by keyInfo.Id only, so an info object that is not the owner's instance
				// still works as long as the id matches.
				return this[ keyInfo.Id ];
			}
			set
			{
				this[ keyInfo.Id ] = value;
			}
		}

		public object this[SmppParameterId key]
		{
			get
			{
				return base.Dictionary[ key ];
			}
			set
			{
				// Setting an absent id adds it and setting an existing one replaces it. Both paths
				// go through OnValidate and then OnSet; OnInsert runs only for Add.
				base.Dictionary[ key ] = value;
			}
		}
		
		/// <summary>
		/// Gets a byte value, for the element with the specified key, in the collection.
		/// </summary>
		/// <param name="key">The key of the value to get.</param>
		/// <returns>The byte value</returns>
		public byte GetByte( SmppParameterId key )
		{
			// Unboxing needs the stored object to be exactly a byte. A missing id yields null and
			// throws, and any other stored type throws InvalidCastException.
			return (byte) base.Dictionary[ key ];
		}
		
		/// <summary>
		/// Gets a byte value, for the element with the specified key info, in the collection.
		/// </summary>
		/// <param name="keyInfo">The key info of the value to get.</param>
		/// <returns>The byte value</returns>
		public byte GetByte( SmppParameterInfo keyInfo )
		{
			return (byte) base.Dictionary[ keyInfo.Id ];
		}

		/// <summary>
		/// Gets a 16-bit unsigned value, for the element with the specified key, in the collection.
		/// </summary>
		/// <param name="key">The key of the value to get.</param>
		/// <returns>The 16-bit unsigned value</returns>
		public ushort GetInt16( SmppParameterId key )
		{
			return (ushort) base.Dictionary[ key ];
		}
		
		/// <summary>
		/// Gets a 16-bit unsigned value, for the element with the specified key info, in the collection.
		/// </summary>
		/// <param name="keyInfo">The key info of the value to get.</param>
		/// <returns>The 16-bit unsigned value</returns>
		public ushort GetInt16( SmppParameterInfo keyInfo )
		{
			return (ushort) base.Dictionary[ keyInfo.Id ];
		}
		
		/// <summary>
		/// Gets a 32-bit unsigned value, for the element with the specified key, in the collection.
		/// </summary>
		/// <param name="key">The key of the value to get.</param>
		/// <returns>The 32-bit unsigned value</returns>
		public uint GetInt32( SmppParameterId key )
		{
			return (uint) base.Dictionary[ key ];
		}
		
		/// <summary>
		/// Gets a 32-bit unsigned value, for the element with the specified key info, in the collection.
		/// </summary>
		/// <param name="keyInfo">The key info of the value to get.</param>
		/// <returns>The 32-bit unsigned value</returns>
		public uint GetInt32( SmppParameterInfo keyInfo )
		{
			return (uint) base.Dictionary[ keyInfo.Id ];
		}
		
		/// <summary>
		/// Gets a string value, for the element with the specified key, in the collection.
		/// </summary>
		/// <param name="key">The key of the value to get.</param>
		/// <returns>The string value</returns>
		public string GetString( SmppParameterId key )
		{
			// A missing id returns null here rather than throwing, unlike the value-type getters.
			return (string) base.Dictionary[ key ];
		}
		
		/// <summary>
		/// Gets a string value, for the element with the specified key info, in the collection.
		/// </summary>
		/// <param name="keyInfo">The key info of the value to get.</param>
		/// <returns>The string value</returns>
		public string GetString( SmppParameterInfo keyInfo )
		{
			return (string) base.Dictionary[ keyInfo.Id ];
		}
		
		/// <summary>
		/// Gets a byte array value, for the element with the specified key, in the collection.
		/// </summary>
		/// <param name="key">The key of the value to get.</param>
		/// <returns>The byte array value</returns>
		public byte[] GetBytes( SmppParameterId key )
		{
			// The stored array itself is returned, so changes made to it are seen by the
			// collection.
			return (byte[]) base.Dictionary[ key ];
		}
		
		/// <summary>
		/// Gets a byte array value, for the element with the specified key info, in the collection.
		/// </summary>
		/// <param name="keyInfo">The key info of the value to get.</param>
		/// <returns>The byte array value</returns>
		public byte[] GetBytes( SmppParameterInfo keyInfo )
		{
			return (byte[]) base.Dictionary[ keyInfo.Id ];
		}

		/// <summary>
		/// Gets an ICollection containing the keys of the collection.
		/// </summary>
		/// <value>The ICollection containing the keys.</value>
		public ICollection Keys
		{
			get
			{
				return base.Dictionary.Keys;
			}
		}

		/// <summary>
		/// Gets an ICollection containing the values of the collection.
		/// </summary>
		/// <value>The ICollection containing the values.</value>
		public ICollection Values
		{
			get
			{
				return base.Dictionary.Values;
			}
		}

		/// <summary>
		/// Performs additional custom processes when validating the element with the
		/// specified key and value.
		/// </summary>
		/// <param name="key">The key of the element to validate.</param>
		/// <param name="value">The value of the element to validate.</param>
		protected override void OnValidate(
			object key, object value )
		{
			// Keys must be SmppParameterId values; any other key type fails this cast.
			SmppParameterId parameterId = (SmppParameterId) key;
			SmppParameterInfo parameterInfo = m_owner.ParameterInfos[ parameterId ];
			
			// Ids the owner does not declare are rejected for every command, before any type
			// check.
			if ( parameterInfo == null )
			{
				throw new NotSupportedParameterException( m_owner.Id, parameterId );
			}
			
			switch( parameterInfo.Type )
			{
				case  SmppParameterType.CommandHeader:
					// The match is exact, not assignable. Storing a boxed int for a byte
					// parameter, such as Parameters[id] = 5, throws, so callers must pass values
					// already typed as the declared DataType.
					if ( parameterInfo.DataType != value.GetType() )
					{
						throw new WrongDataTypeException( string.Format(
							"Wrong data type ({0}). The smpp command header parameter ({2}) expected '{1}' type. ", 
							value.GetType(), parameterInfo.DataType, parameterInfo.Name ) );
					}
					
					break;
				case  SmppParameterType.Mandatory:
					if ( parameterInfo.DataType != value.GetType() )
					{
						throw new WrongDataTypeException( string.Format(
							"Wrong data type ({0}). The smpp mandatory parameter ({2}) expected '{1}' type. ", 
							value.GetType(), parameterInfo.DataType, parameterInfo.Name ) );
					}
					
					break;
				case  SmppParameterType.Optional:
					// Optional parameters may hold null, and a null DataType accepts a value of
					// any type.
					if ( ( value != null ) && ( parameterInfo.DataType != value.GetType() ) && ( parameterInfo.DataType != null ) )
					{
						throw new WrongDataTypeException( string.Format(
							"Wrong data type ({0}). The smpp optional parameter ({2}) expected '{1}' type. ", 
							value.GetType(), parameterInfo.DataType, parameterInfo.Name ) );
					}
					
					break;
			}

			base.OnValidate( key, value );
		}
		
		protected override void OnInsert(
			object key, object value )
		{
			SmppParameterId parameterId = (SmppParameterId) key;
			SmppParameterInfo parameterInfo = m_owner.ParameterInfos[ parameterId ];
			
			// Add reaches OnInsert but not OnSet, so an undeclared id passed to Add is rejected
			// here as well.
			if ( parameterInfo == null )
			{
				throw new NotSupportedParameterException( m_owner.Id, parameterId );
			}
			
			switch( parameterInfo.Type )
			{
				case  SmppParameterType.CommandHeader:
					break;
				case  SmppParameterType.Mandatory:
					break;
				case  SmppParameterType.Optional:
					break;
			}
			
			base.OnInsert( key, value );
		}
		
		protected override void OnRemove(
			object key, object value )
		{
			SmppParameterId parameterId = (SmppParameterId) key;
			SmppParameterInfo parameterInfo = m_owner.ParameterInfos[ parameterId ];
			
			if ( parameterInfo == null )
			{
				throw new NotSupportedParameterException( m_owner.Id, parameterId );
			}

			// Header and mandatory parameters can never be removed, only replaced; only optional
			// ones can leave the collection.
			switch( parameterInfo.Type )
			{
				case  SmppParameterType.CommandHeader:
					throw new ParameterIsMandatoryException( m_owner.Id, parameterId  );
				case  SmppParameterType.Mandatory:
					throw new ParameterIsMandatoryException( m_owner.Id, parameterId );
				case  SmppParameterType.Optional:
					break;
			}

			base.OnRemove( key, value );
		}
		
		protected override void OnSet(
			object key, object oldValue, object newValue )
		{
			SmppParameterId parameterId = (SmppParameterId) key;
			SmppParameterInfo parameterInfo = m_owner.ParameterInfos[ parameterId ];
			
			if ( parameterInfo == null )
			{
				throw new NotSupportedParameterException( m_owner.Id, parameterId );
			}

			switch( parameterInfo.Type )
			{
				// Null is refused only for header and mandatory parameters. An optional parameter
				// can be set to null instead of being removed.
				case  SmppParameterType.CommandHeader:
					if ( newValue != null )
						break;					
					
					throw new ArgumentNullException( "Value", string.Format(
							"The command header parameter ({0}) doesn't support the null (Nothing in Visual Basic) value.", 
							parameterId ) );
				case  SmppParameterType.Mandatory:
					if ( newValue != null )
						break;
					
					throw new ArgumentNullException( "Value", string.Format(
							"The mandatory parameter ({0}) doesn't support the null (Nothing in Visual Basic) value.", 
							parameterId ) );
				case  SmppParameterType.Optional:
					break;
			}

			base.OnSet( key, oldValue, newValue );
		}		
	}
}

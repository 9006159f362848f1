/*
 * Stores the parameter values of one SMPP command, keyed by SmppParameterId, and checks every
 * change against the parameter descriptions of the owning SmppCommandInfo. The overloads that take
 * an SmppParameterInfo only forward its Id, so every path reaches the DictionaryBase hooks.
 * OnValidate checks the key and the value type on each add, set and removal. OnRemove refuses to
 * drop header or mandatory parameters, and OnSet refuses null for them. The typed getters then
 * unbox the stored object, which works because validation has already forced each value to the
 * exact declared type.
 */
using System.Collections;

namespace Prirador.Sharepoint.Activities.Net.Smpp{
	/// <summary>
	/// Summary description for SMPPParameterCollection.
	/// </summary>
	public class SmppParameterCollection : DictionaryBase
	{
		/// <summary>
		/// The command whose ParameterInfos decide which keys are allowed and what type each value
		/// must have; every hook reads it, so it must be non-null before the first change.
		/// </summary>
		private SmppCommandInfo ownerCommandInfo;
		/// <summary>
		/// Constructer.
		/// </summary>
		public SmppParameterCollection(SmppCommandInfo comInfo)
		{
			this.ownerCommandInfo = comInfo;
		}

		public SmppCommandInfo OwnerCommandInfo
		{
			get
			{
				return this.ownerCommandInfo;
			}
		}

		public void Add(SmppParameterId key, object value)
		{
			// A key that is already present makes the underlying hashtable throw
			// ArgumentException; use the indexer to replace an existing value.
			base.Dictionary.Add(key , value);
		}

		public void Add(SmppParameterInfo keyInfo, object value)
		{
			this.Add(keyInfo.Id , value);
		}

		public bool Contains(SmppParameterId key)
		{
			return base.Dictionary.Contains(key);
		}

		public bool Contains(SmppParameterInfo keyInfo)
		{
			return this.Contains(keyInfo.Id);
		}

		public void Remove(SmppParameterId key)
		{
			base.Dictionary.Remove(key);
		}

		public void Remove(SmppParameterInfo keyInfo)
		{
			this.Remove(keyInfo.Id);
		}

		public object this[SmppParameterInfo keyInfo]
		{
			get{return this[keyInfo.Id];}
			set{this[keyInfo.Id] = value;}
		}

		public object this[SmppParameterId key]
		{
			get
			{
				// An absent key yields null rather than an exception.
				return base.Dictionary[key];
			}
			set
			{
				// Setting runs OnValidate then OnSet even when the key is new, so this path never
				// goes through OnInsert.
				base.Dictionary[key] = value;
			}
		}

		public byte GetByte(SmppParameterId key)
		{
			// Unboxing needs the exact stored type: a boxed int under this key throws
			// InvalidCastException, and an absent key (null) throws NullReferenceException instead
			// of giving 0.
			return (byte)base.Dictionary[key];
		}
		public byte GetByte(SmppParameterInfo keyInfo)
		{
			return (byte)base.Dictionary[keyInfo.Id];
		}

		public ushort GetInt16(SmppParameterId key)
		{
			return (ushort)base.Dictionary[key];
		}
		public ushort GetInt16(SmppParameterInfo keyInfo)
		{
			return (ushort)base.Dictionary[keyInfo.Id];
		}

		public uint GetInt32(SmppParameterId key)
		{
			return (uint)base.Dictionary[key];
		}
		public uint GetInt32(SmppParameterInfo keyInfo)
		{
			return (uint)base.Dictionary[keyInfo.Id];
		}

		public string GetString(SmppParameterId key)
		{
			// Reference casts pass null through, so an absent string or byte array parameter reads
			// as null.
			return (string)base.Dictionary[key];
		}
		public string GetString(SmppParameterInfo keyInfo)
		{
			return (string)base.Dictionary[keyInfo.Id];
		}
		public byte[] GetBytes(SmppParameterId key)
		{
			return (byte[])base.Dictionary[key];
		}
		public byte[] GetBytes(SmppParameterInfo keyInfo)
		{
			return (byte[])base.Dictionary[keyInfo.Id];
		}
		public ICollection Keys
		{
			get
			{
				return  base.Dictionary.Keys;
			}
		}
		public ICollection Values
		{
			get
			{
				return  base.Dictionary.Values;
			}
		}
		/// <summary>
		/// Runs before each Add, each indexer set and each removal of a present key. Header and
		/// mandatory values must have exactly the declared DataType, so a boxed int is refused
		/// where a ushort is declared. Optional values may also be null, and any type passes when
		/// the description has no DataType.
		/// </summary>
		protected override void OnValidate(object key, object value)
		{
			SmppParameterId paramId = (SmppParameterId) key;
			// A key the owning command doesn't describe gives null here and is refused with
			// NotSupportedParameterException.
			SmppParameterInfo info = this.ownerCommandInfo.ParameterInfos[paramId];
			if(info == null)
			{
				throw new NotSupportedParameterException(this.ownerCommandInfo.Id , paramId);
			}
			switch(info.Type)
			{
				case SmppParameterType.CommandHeader:
					if(info.DataType != value.GetType())
					{
						throw new WrongDataTypeException("Wrong data type ("+ value.GetType() +"). " + "The smpp command header parameter " + '(' + info.Name + ')' + " expected '" + info.DataType + "' type. ");
					}
					break;
				case SmppParameterType.Mandatory:
					if(info.DataType != value.GetType())
					{
						throw new WrongDataTypeException("Wrong data type ("+ value.GetType() +"). " + "The smpp mandatory parameter " + '(' + info.Name + ')' + " expected '" + info.DataType + "' type. ");
					}
					break;
				case SmppParameterType.Optional:
					if(value != null && info.DataType != value.GetType() && info.DataType != null)
					{
						throw new WrongDataTypeException("Wrong data type ("+ value.GetType() +"). " + "The smpp optional parameter " + '(' + info.Name + ')' + " expected '" + info.DataType + "' type. ");
					}
					break;
			}
			base.OnValidate (key, value);
		}
		protected override void OnInsert(object key, object value)
		{
			SmppParameterId paramId = (SmppParameterId) key;
			SmppParameterInfo info = this.ownerCommandInfo.ParameterInfos[paramId];
			if(info == null)
			{
				throw new NotSupportedParameterException(this.ownerCommandInfo.Id , paramId);
			}
			switch(info.Type)
			{
				case SmppParameterType.CommandHeader:
					break;
				case SmppParameterType.Mandatory:
					break;
				case SmppParameterType.Optional:
					break;
			}
			base.OnInsert (key, value);
		}
		/// <summary>
		/// Remove refuses header and mandatory parameters with ParameterIsMandatoryException; only
		/// optional ones can be dropped this way.
		/// </summary>
		protected override void OnRemove(object key, object value)
		{
			SmppParameterId paramId = (SmppParameterId) key;
			SmppParameterInfo info = this.ownerCommandInfo.ParameterInfos[paramId];
			if(info == null)
			{
				throw new NotSupportedParameterException(this.ownerCommandInfo.Id , paramId);
			}
			switch(info.Type)
			{
				case SmppParameterType.CommandHeader:
					throw new ParameterIsMandatoryException(this.ownerCommandInfo.Id , paramId);
				case SmppParameterType.Mandatory:
					throw new ParameterIsMandatoryException(this.ownerCommandInfo.Id , paramId);
				case SmppParameterType.Optional:
					break;
			}
			base.OnRemove (key, value);
		}
		/// <summary>
		/// Header and mandatory parameters may be overwritten but not set to null. An optional one
		/// may be set to null, which keeps its key present with a null value.
		/// </summary>
		protected override void OnSet(object key, object oldValue, object newValue)
		{
			SmppParameterId paramId = (SmppParameterId) key;
			SmppParameterInfo info = this.ownerCommandInfo.ParameterInfos[paramId];
			if(info == null)
			{
				throw new NotSupportedParameterException(this.ownerCommandInfo.Id , paramId);
			}
			switch(info.Type)
			{
				case SmppParameterType.CommandHeader:
					if(newValue == null)
					{
						throw new System.ArgumentNullException("Value" , "The command header parameter " + '(' + paramId + ')' + 
							" doesn't support the null (Nothing in Visual Basic) value.");
					}
					break;
				case SmppParameterType.Mandatory:
					if(newValue == null)
					{
						throw new System.ArgumentNullException("Value" , "The mandatory parameter " + '(' + paramId + ')' + 
							" doesn't support the null (Nothing in Visual Basic) value.");
					}
					break;
				case SmppParameterType.Optional:
					break;
			}
			base.OnSet (key, oldValue, newValue);
		}
	}
}

namespace Prirador.KanbanTaskManager.Configuration.v3
{
    using System;
    using Microsoft.SharePoint;

    /// <summary>
    /// Represents the json data of the field.
    /// </summary>
    public class FieldJsonData
    {
        /// <summary>
        /// Raw data field (internal representation).
        /// </summary>
        private object jsonField { get; set; }

        /// <summary>
        /// Deserialized data field
        /// </summary>
        private FieldData field { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldJsonData"/> class.
        /// </summary>
        /// <param name="jsonField">Field data as an "object" type</param>
        public FieldJsonData(object jsonField)
        {
            this.jsonField = jsonField;
            // The cast result is cached once; a jsonField that is not a FieldData leaves field
            // null.
            this.field = GetField<FieldData>();
        }

        /// <summary>
        /// False when the raw data was null or not a FieldData; the properties below then throw.
        /// </summary>
        public bool isCorrect
        {
            get => this.field != null;
        }

        /// <summary>
        /// Return cast result from json FieldData.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetField<T>()
        {
            try
            {
                // A direct cast with no conversion: the object must already be a T, so a
                // dictionary or string yields default(T).
                return this.jsonField == null ? default(T) : (T)this.jsonField;
            }
            catch (Exception)
            {
                // A failed cast is swallowed and returns default, which is null for reference
                // types.
                return default(T);
            }
        }

        public string InternalName
        {
            // Throws NullReferenceException when isCorrect is false, as do the other field
            // properties.
            get => this.field.internalName;
        }

        public SPFieldType Type
        {
            get => this.field.type;
        }

        public string Name
        {
            get => this.field.name;
        }

        public bool IsReadOnly
        {
            get => this.field.isReadOnly;
        }

        public bool IsRequired
        {
            get => this.field.isRequired;
        }

        public string DefaultValue
        {
            get => this.field.defaultValue;
        }
    }
}

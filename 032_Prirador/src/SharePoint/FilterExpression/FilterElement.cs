using System;
using System.Xml.Serialization;

namespace Prirador.SharePoint.FilterExpression
{
    #region Класс FilterElement

    /// <summary>
    /// Класс FilterElement
    /// </summary>
    [Serializable()]
    public class FilterElement
    {
        /// <summary>
        /// Name of the key field. Nothing in this class uses it.
        /// </summary>
        public const string PrimaryKeyFieldName = "PrimaryKeyId";
        
        #region Variables
        /// <summary>
        /// Shared element with an empty Uid. Because Equals compares Uid, only an element with an
        /// empty Uid equals it.
        /// </summary>
        public static readonly FilterElement Empty;
        /// <summary>
        /// Every new element gets its own Uid, so two elements built from the same arguments are
        /// not equal.
        /// </summary>
        private Guid _uid = Guid.NewGuid();
        private object _value;
        private string _source = String.Empty;
        private FilterElementType _type = FilterElementType.Equal;
        private bool _valueIsTemplate = false;

        #endregion

        #region Constructors

        public FilterElement()
        {

        }

        /// <summary>
        /// Runs once. Empty keeps Guid.Empty, while every other element gets a fresh Uid.
        /// </summary>
        static FilterElement()
        {
            Empty = new FilterElement();
            Empty.Uid = Guid.Empty;
        }

        /// <summary>
        /// Конструктор класса FilterElement
        /// </summary>
        public FilterElement(string source, FilterElementType type, object value)
        {
            _source = source;
            _type = type;
            _value = value;
        }

        public FilterElement(string source, FilterElementType type, object value, bool valueIsTemplate)
        {
            _source = source;
            _type = type;
            _value = value;
            _valueIsTemplate = valueIsTemplate;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="field1">FilterElement</param>
        /// <param name="field2">FilterElement</param>
        /// <returns></returns>
        public static bool operator == (FilterElement field1, FilterElement field2)
        {
            // Object.Equals handles null on either side and then calls the virtual Equals.
            return Object.Equals(field1, field2);
        }

        /// <summary>
        /// Nonequality operator
        /// </summary>
        /// <param name="field1">FilterElement</param>
        /// <param name="field2">FilterElement</param>
        /// <returns></returns>
        public static bool operator !=(FilterElement field1, FilterElement field2)
        {
            return !(field1 == field2);
        }

        /// <summary>
        /// Определяет равны ли текущий объект и object.
        /// </summary>
        /// <param name="obj">Текущий объект</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            FilterElement fe = obj as FilterElement;

            // The cast to FilterElement makes the comparison use this type's operator ==, which
            // goes through Object.Equals rather than recursing into Equals.
            if (fe == (FilterElement)null)
                return false;

            // Child lists are compared element by element, in order, only when both sides have
            // children. If only one side has children, this step is skipped.
            if (this.HasChildElements && fe.HasChildElements)
            {
                if (this.ChildElements.Count == fe.ChildElements.Count)
                {
                    for (int i = 0; i < this.ChildElements.Count; i++)
                    {
                        if (this.ChildElements[i] != fe.ChildElements[i])
                            return false;
                    }
                }
                else
                    return false;
            }

            // Value is compared with Object.Equals, so two boxed equal numbers, or two equal
            // strings made separately, match.
            return this.Uid == fe.Uid &&
                   this.Source == fe.Source &&
                   this.Type == fe.Type &&
                   Object.Equals(this.Value, fe.Value);
        }

        /// <summary>
        /// Возвращает хэш код этого экземпляра.
        /// </summary>
        /// <returns>Хэш код</returns>
        public override int GetHashCode()
        {
            // Uid is left out of the hash. Equal elements share a Uid, so the hash stays
            // consistent with Equals.
            int hashcode = this.Source.GetHashCode() ^
                           this.Type.GetHashCode() ^
                           (this.Value == null ? 0 : this.Value.GetHashCode());
            if (this.HasChildElements)
            {
                for (int i = 0; i < this.ChildElements.Count; i++)
                {
                    hashcode ^= this.ChildElements[i].GetHashCode();
                }
            }
            return hashcode;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the Uid.
        /// </summary>
        /// <value>The Uid.</value>
        public virtual Guid Uid
        {
            get { return _uid; }
            set { _uid = value; }
        }

        /// <summary>
        /// Gets or sets the source.
        /// </summary>
        /// <value>The source.</value>
        public virtual string Source
        {
            get { return _source; }
            set { _source = value; }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public virtual FilterElementType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public virtual object Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public bool ValueIsTemplate
        {
            get { return _valueIsTemplate; }
            set { _valueIsTemplate = value; }
        }

        /// <summary>
        /// Gets the child elements.
        /// </summary>
        /// <value>The child elements.</value>
        [XmlIgnore]
        public virtual FilterElementCollection ChildElements
        {
            // Leaf elements have no children. Blocks override this property.
            get { return null; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has child elements.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has child elements; otherwise, <c>false</c>.
        /// </value>
        public bool HasChildElements
        {
            // An empty child collection counts as having no children.
            get { return this.ChildElements != null && this.ChildElements.Count > 0; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Finds the FilterElement object element.
        /// </summary>
        /// <returns></returns>
        public FilterElement Find(Guid Uid)
        {
            // Depth-first search: this element is checked first, then its children are searched
            // through the collection's Find.
            if (this.Uid == Uid)
                return this;

            if (this.HasChildElements)
                return this.ChildElements.Find(Uid);

            return null;
        }

        public FilterElement Clone()
        {
            // Shallow copy: the Uid, Value and, for blocks, the child collection are shared with
            // the original.
            return (FilterElement)MemberwiseClone();
        }

        #endregion

        #region Static Factory Methods

        /// <summary>
        /// Ints the filter.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        [Obsolete("Use FilterElement.EqualElement method.")]
        public static FilterElement IntFilter(string source, int value)
        {
            // The value is stored as a string, so it never equals an element whose value is the
            // boxed int.
            return new FilterElement(source, FilterElementType.Equal, value.ToString());
        }

        public static FilterElement EqualElement(string source, object value)
        {
            return new FilterElement(source, FilterElementType.Equal, value);
        }

        public static FilterElement NotEqualElement(string source, object value)
        {
            return new FilterElement(source, FilterElementType.NotEqual, value);
        }

        public static FilterElement IsNullElement(string source)
        {
            // IsNull and IsNotNull carry no value. Value stays null.
            return new FilterElement(source, FilterElementType.IsNull, null);
        }

        public static FilterElement IsNotNullElement(string source)
        {
            return new FilterElement(source, FilterElementType.IsNotNull, null);
        }

        #endregion
    }

    #endregion

    /// <summary>
    /// Element that holds child filters. Its own Source is empty and its Value is null.
    /// </summary>
    [Serializable()]
    public class AndBlockFilterElement : FilterElement
    {
        private FilterElementCollection _filters = new FilterElementCollection();

        public AndBlockFilterElement() : base(string.Empty, FilterElementType.AndBlock, null) { }

        public AndBlockFilterElement(params FilterElement[] filters)
            : this()
        {
            // A null array throws. Null entries inside the array are added as they are.
            if (filters == null)
                throw new ArgumentNullException("filters");

            foreach (FilterElement filt in filters)
            {
                _filters.Add(filt);
            }
        }

        public override FilterElementCollection ChildElements
        {
            get
            {
                return _filters;
            }
        }
    }
}

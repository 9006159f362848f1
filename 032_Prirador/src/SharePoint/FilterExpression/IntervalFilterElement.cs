/*
 * Models a closed, open or half-open interval filter as a Between element that owns exactly two
 * child comparisons on the same source: child 0 is the lower bound (Greater or GreaterOrEqual) and
 * child 1 is the upper bound (Less or LessOrEqual). Every property reads or writes one of those
 * children, so the children hold all of the state. The properties are XmlIgnore, so none of them
 * is written to XML on its own.
 */
namespace Prirador.SharePoint.FilterExpression
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class IntervalFilterElement : AbstractFilterElement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IntervalFilterElement" /> class.
        /// </summary>
        public IntervalFilterElement()
            : base(FilterElementType.Between, new FilterElement[0])
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IntervalFilterElement"/> class.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="startOfInterval">The start of interval.</param>
        /// <param name="endOfInterval">The end of interval.</param>
        public IntervalFilterElement(string source, object startOfInterval, object endOfInterval)
            : base(FilterElementType.Between, new FilterElement[]
                   {
                       new FilterElement(source, FilterElementType.GreaterOrEqual, startOfInterval),
                       new FilterElement(source, FilterElementType.LessOrEqual, endOfInterval)
                   })
        {
        }

        /// <summary>
        /// Builds the closed interval first through the three-argument constructor, then swaps
        /// operators as the flags ask. For example, (x, 1, true, 5, false) yields x &gt; 1 and x
        /// &lt;= 5.
        /// </summary>
        public IntervalFilterElement(
            string source,
            object startOfInterval,
            bool isLeftOpenInterval,
            object endOfInterval,
            bool isRightOpenInterval)
            : this(source, startOfInterval, endOfInterval)
        {
            // These setters index ChildElements[0] and [1], which exist here because the chained
            // constructor created both bounds.
            this.IsLeftOpenInterval = isLeftOpenInterval;
            this.IsRightOpenInterval = isRightOpenInterval;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IntervalFilterElement"/> class.
        /// </summary>
        /// <param name="feStart">The start of interval.</param>
        /// <param name="feEnd">The end of interval.</param>
        public IntervalFilterElement(FilterElement feStart, FilterElement feEnd)
            : base(FilterElementType.Between, new FilterElement[] { feStart, feEnd })
        {
        }

        /// <summary>
        /// Gets or sets the source.
        /// </summary>
        /// <value>The source.</value>
        [XmlIgnore]
        public override string Source
        {
            get
            {
                // Throws if there are no children, as after the parameterless constructor, until
                // children are added.
                return this.ChildElements[0].Source;
            }

            set
            {
                // With fewer than two children the assignment is silently dropped. Otherwise both
                // bounds get the same source, which keeps them comparing one field.
                if (this.ChildElements.Count > 1)
                {
                    this.ChildElements[0].Source = value;
                    this.ChildElements[1].Source = value;
                }
            }
        }

        /// <summary>
        /// The open flag is not stored anywhere. It is derived from the operator of child 0, so any
        /// code that sets that child's Type directly changes this value too.
        /// </summary>
        [XmlIgnore]
        public bool IsLeftOpenInterval
        {
            get
            {
                // Anything other than Greater counts as closed, including GreaterOrEqual and any
                // other type placed there through the two-element constructor.
                return this.ChildElements[0].Type == FilterElementType.Greater;
            }

            set
            {
                if (value)
                {
                    this.ChildElements[0].Type = FilterElementType.Greater;
                }
                else
                {
                    this.ChildElements[0].Type = FilterElementType.GreaterOrEqual;
                }
            }
        }

        /// <summary>
        /// Mirrors IsLeftOpenInterval on child 1: true means Less, false means LessOrEqual.
        /// </summary>
        [XmlIgnore]
        public bool IsRightOpenInterval
        {
            get
            {
                return this.ChildElements[1].Type == FilterElementType.Less;
            }

            set
            {
                if (value)
                {
                    this.ChildElements[1].Type = FilterElementType.Less;
                }
                else
                {
                    this.ChildElements[1].Type = FilterElementType.LessOrEqual;
                }
            }
        }

        /// <summary>
        /// Gets or sets the start of interval.
        /// </summary>
        /// <value>The start of interval.</value>
        [XmlIgnore]
        public object StartOfInterval
        {
            get
            {
                // Start and end values are positional. The two-element constructor makes its first
                // argument the start and its second the end, whatever their operators are.
                return this.ChildElements[0].Value;
            }

            set
            {
                this.ChildElements[0].Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the end of interval.
        /// </summary>
        /// <value>The end of interval.</value>
        [XmlIgnore]
        public object EndOfInterval
        {
            get
            {
                return this.ChildElements[1].Value;
            }

            set
            {
                this.ChildElements[1].Value = value;
            }
        }
    }
}

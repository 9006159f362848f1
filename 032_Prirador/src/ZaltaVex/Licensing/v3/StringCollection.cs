 /*
  * A serializable list of strings kept in WithEventsCollection's inner list, whose lookups ignore
  * case unless CaseSensitive is set. Contains goes through IndexOf, which tries an exact match
  * before a case-insensitive scan. WriteToXml and ReadFromXml store one element per string with
  * the text in an attribute, optionally inside a wrapper element. Both default the item name to
  * Item and the attribute name to value.
  */
 using System;
using System.Xml;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
 
namespace ZaltaVex.Licensing.v3
{
    [Serializable()]
    public sealed class StringCollection : WithEventsCollection
    {
        /// <summary>
        /// False by default, so IndexOf and Contains match case-insensitively until this is set.
        /// </summary>
        private bool _caseSensitive;

        public StringCollection()
        {
        }

        public int Add(string value)
        {
            return base.InnerList.Add(value);
        }

        public void AddRange(string[] values)
        {
            // A null array adds nothing.
            if (values == null)
            {
                return;
            }
            foreach (string str in values)
            {
                this.Add(str);
            }
        }

        public void AddRange(StringCollection values)
        {
            if (values == null)
            {
                return;
            }
            foreach (string str in values)
            {
                this.Add(str);
            }
        }

        public void Insert(int index, string value)
        {
            base.InnerList.Insert(index, value);
        }

        /// <summary>
        /// Goes straight to the inner list, so it doesn't use the case-insensitive matching of
        /// IndexOf.
        /// </summary>
        public void Remove(string value)
        {
            base.InnerList.Remove(value);
        }

        public void CopyTo(string[] array, int index)
        {
            base.InnerList.CopyTo(array, index);
        }

        /// <summary>
        /// Take the list ["Alpha"] with CaseSensitive false: IndexOf("alpha") misses the exact
        /// lookup, then the scan matches at 0. With CaseSensitive true it returns -1 straight away.
        /// </summary>
        public int IndexOf(string value)
        {
            int index = base.InnerList.IndexOf(value);
            if (this._caseSensitive || (index >= 0))
            {
                return index;
            }
            for (index = 0; index < this.Count; index++)
            {
                if (string.Compare(base.InnerList[index] as string, value, true) == 0)
                {
                    return index;
                }
            }
            return -1;
        }

        public bool Contains(string value)
        {
            return (this.IndexOf(value) >= 0);
        }

        public void WriteToXml(XmlWriter writer, string element, string item, string valueAttrib)
        {
            // An empty collection writes nothing, not even the wrapper element, and the writer
            // isn't checked in that case.
            if (this.Count != 0)
            {
                Toolbox.AssertNotNull(writer, "writer");
                if (item == null)
                {
                    item = "Item";
                }
                if (valueAttrib == null)
                {
                    valueAttrib = "value";
                }
                // With a null element the items go straight into the current element. For example,
                // ["a"] with element "Names" gives <Names><Item value="a" /></Names>.
                if (element != null)
                {
                    writer.WriteStartElement(element);
                }
                foreach (string str in this)
                {
                    writer.WriteStartElement(item);
                    writer.WriteAttributeString(valueAttrib, str);
                    writer.WriteEndElement();
                }
                if (element != null)
                {
                    writer.WriteEndElement();
                }
            }
        }

        public bool ReadFromXml(XmlReader reader, string element, string item, string valueAttrib, bool clear)
        {
            Toolbox.AssertNotNull(reader, "reader");
            if (item == null)
            {
                item = "Item";
            }
            if (valueAttrib == null)
            {
                valueAttrib = "value";
            }
            // The reader must already sit on the wrapper element; if it doesn't, this returns
            // false without moving the reader or clearing the list.
            if (element != null)
            {
                if (reader.Name != element)
                {
                    return false;
                }
                reader.Read();
            }
            if (clear)
            {
                this.Clear();
            }
            // Adds the attribute of each matching item, skips items that lack it, and steps over
            // other start elements. The loop stops at the first node that isn't a start element.
            // Without a wrapper it also stops after one item.
            while (!reader.EOF)
            {
                reader.MoveToContent();
                if (reader.IsStartElement())
                {
                    if (reader.Name == item)
                    {
                        string attribute = reader.GetAttribute(valueAttrib);
                        if (attribute != null)
                        {
                            this.Add(attribute);
                        }
                        reader.Read();
                        if (element == null)
                        {
                            break;
                        }
                    }
                    else
                    {
                        reader.Read();
                    }
                }
                else
                {
                    if (element == null)
                    {
                        reader.Read();
                    }
                    break;
                }
            }
            // Consumes the wrapper's end tag.
            if (element != null)
            {
                reader.Read();
            }
            return true;
        }

        [IndexerName("Item")]
        public string this[int index]
        {
            get
            {
                // An item that isn't a string reads back as null.
                return (base.InnerList[index] as string);
            }
            set
            {
                base.InnerList[index] = value;
            }
        }

        public bool CaseSensitive
        {
            get
            {
                return this._caseSensitive;
            }
            set
            {
                this._caseSensitive = value;
            }
        }
    }
}

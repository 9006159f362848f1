/*
 * Models a field element of a jabber:x:data form. Var, type and label live in attributes, while
 * the description, the required marker, values and options are child elements. FieldType converts
 * between the type attribute text and the FieldType enum. AddValue and AddOption append typed
 * children that ValueItems and OptionItems later return.
 */
using System;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
    public class Field : XmppElement
    {
        public const string TagName = "field";

        public Field(XmppDocument doc)
            : base(Field.TagName, "jabber:x:data", doc)
        {
        }

        public string Var
        {
            get
            {
                return GetAttribute("var");
            }

            set
            {
                SetAttribute("var", value);
            }
        }

        public FieldType FieldType
        {
            get
            {
                // Matching is exact and case-sensitive, so "Boolean" and a missing attribute both
                // yield Unknown.
                switch (this.GetAttribute("type"))
                {
                    case "boolean":
                        return FieldType.Boolean;

                    case "fixed":
                        return FieldType.Fixed;

                    case "hidden":
                        return FieldType.Hidden;

                    case "jid-multi":
                        return FieldType.JidMulti;

                    case "jid-single":
                        return FieldType.JidSingle;

                    case "list-multi":
                        return FieldType.ListMulti;

                    case "list-single":
                        return FieldType.ListSingle;

                    case "text-multi":
                        return FieldType.TextMulti;

                    case "text-private":
                        return FieldType.TextPrivate;

                    case "text-single":
                        return FieldType.TextSingle;

                    default:
                        return FieldType.Unknown;
                }
            }

            set
            {
                // Each named member writes its hyphenated form, for example JidMulti becomes
                // jid-multi. Unknown or any unmapped value removes the attribute, so reading it
                // back gives Unknown again.
                switch (value)
                {
                    case FieldType.Boolean:
                        SetAttribute("type", "boolean");
                        break;
                    case FieldType.Fixed:
                        SetAttribute("type", "fixed");
                        break;
                    case FieldType.Hidden:
                        SetAttribute("type", "hidden");
                        break;
                    case FieldType.JidMulti:
                        SetAttribute("type", "jid-multi");
                        break;
                    case FieldType.JidSingle:
                        SetAttribute("type", "jid-single");
                        break;
                    case FieldType.ListMulti:
                        SetAttribute("type", "list-multi");
                        break;
                    case FieldType.ListSingle:
                        SetAttribute("type", "list-single");
                        break;
                    case FieldType.TextMulti:
                        SetAttribute("type", "text-multi");
                        break;
                    case FieldType.TextPrivate:
                        SetAttribute("type", "text-private");
                        break;
                    case FieldType.TextSingle:
                        SetAttribute("type", "text-single");
                        break;
                    default:
                        RemoveAttribute("type");
                        break;
                }
            }
        }

        public string Label
        {
            get
            {
                return this.GetAttribute("label");
            }

            set
            {
                this.SetAttribute("label", value);
            }
        }

        public string Description
        {
            get
            {
                return this.GetChildNodeInnerText("desc", "jabber:x:data");
            }

            set
            {
                this.SetChildNodeInnerText("desc", "jabber:x:data", value);
            }
        }

        public bool IsRequired
        {
            get
            {
                // The required child is a marker with no text. It counts as present when its text
                // is not null, and the setter writes an empty string for true and null for false.
                return this.GetChildNodeInnerText("required", "jabber:x:data") != null;
            }

            set
            {
                this.SetChildNodeInnerText("required", "jabber:x:data", value ? string.Empty : null);
            }
        }

        public string FieldValue
        {
            get
            {
                // Reads a single value child. For multi-valued fields, ValueItems returns every
                // value child.
                return this.GetChildNodeInnerText("value", "jabber:x:data");
            }

            set
            {
                this.SetChildNodeInnerText("value", "jabber:x:data", value);
            }
        }

        public XmlNodeList ValueItems
        {
            get
            {
                // A fresh namespace manager binds the prefix r for the XPath query on each call,
                // and only direct value children match.
                XmlNamespaceManager manager = new XmlNamespaceManager(this.OwnerDocument.NameTable);
                manager.AddNamespace("r", "jabber:x:data");

                return this.SelectNodes("r:value", manager);
            }
        }

        public Value AddValue(string value)
        {
            // The cast requires AddElement to yield a Value for this name and namespace; otherwise
            // it throws InvalidCastException. The returned element's text is then set to value.
            Value val = (Value)this.AddElement("value", "jabber:x:data");
            val.InnerText = value;

            return val;
        }

        public XmlNodeList OptionItems
        {
            get
            {
                // Same query pattern as ValueItems, matching direct option children.
                XmlNamespaceManager manager = new XmlNamespaceManager(this.OwnerDocument.NameTable);
                manager.AddNamespace("r", "jabber:x:data");

                return this.SelectNodes("r:option", manager);
            }
        }

        public Option AddOption(string label, string value)
        {
            // The same cast rule applies with Option. The label goes into the option's attribute
            // and the value into its own value child.
            Option option = (Option)this.AddElement("option", "jabber:x:data");
            option.Label = label;
            option.OptionValue = value;

            return option;
        }
    }
}

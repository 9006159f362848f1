/*
 * Holds two named value bags that round-trip through XML: one for theme colours and one for string
 * properties. The colour bag works out a full palette from a single "Base" colour. Changing the
 * base re-derives every entry still equal to its derived value and keeps entries the user has
 * changed. Serialization writes only values that differ from what the current base would produce,
 * and reading fills the bag from the "Colors" element's attributes. The property bag writes one
 * "Property" child per non-null entry and reads those children back.
 */
using System;
using System.Collections;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;
using System.Linq;
using ApplicationException = System.ApplicationException;
using ArgumentException = System.ArgumentException;
using InvalidOperationException = System.InvalidOperationException;
using EventLog = System.Diagnostics.EventLog;
using FieldAttributes = System.Reflection.FieldAttributes;
using NotSupportedException = System.NotSupportedException;
using ResourceManager = System.Resources.ResourceManager;
using Regex = System.Text.RegularExpressions.Regex;
using RuntimeHelpers = System.Runtime.CompilerServices.RuntimeHelpers;
using Stream = System.IO.Stream;
using StringWriter = System.IO.StringWriter;
using TextReader = System.IO.TextReader;
using WaitHandle = System.Threading.WaitHandle;
using XmlAttribute = System.Xml.XmlAttribute;
using XmlSchema = System.Xml.Schema.XmlSchema;
using XmlTextWriter = System.Xml.XmlTextWriter;
using XmlWriterSettings = System.Xml.XmlWriterSettings;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Colour bag whose entries are derived from "Base" unless set explicitly; an unset entry reads
	/// as Color.Empty.
	/// </summary>
	[System.Serializable]
			internal sealed class ColorBag : Bag
			{
				public ColorBag() : base("Color")
				{}
				
				/// <summary>
				/// Looks the name up through ah with no inherit names and maps a null result to
				/// Color.Empty, so callers never see null.
				/// </summary>
				public Color this[string name]
				{
					get
					{
						object value = ah(name, new string[0]);
						
						if(value == null)
							return Color.Empty;
						return (Color)value;
					}
					
					set
					{
						// Setting "Base" in any letter case first re-derives the palette without
						// force, so customised entries are kept and the rest follow the new base.
						if(string.Compare(name, "Base", true) == 0)
						{
							ApplyBaseColor(value, false);
							aak(name, value);
						}
						
						else if(value == Color.Empty)
							aak(name, null);
						else
							aak(name, value);
					}
				}
				
				/// <summary>
				/// Read-only variant that passes the extra inherit names on to ah; a null result
				/// again becomes Color.Empty.
				/// </summary>
				public Color this[string name, params string[] inherit]
				{
					get
					{
						object value = ah(name, inherit);
						
						if(value == null)
							return Color.Empty;
						return (Color)value;
					}
				}
				
				/// <summary>
				/// Returns true without writing anything when ShouldWrite finds nothing to save, so
				/// the element is left out rather than written empty.
				/// </summary>
				internal override bool WriteXml(XmlWriter writer, ConnectionState state) 
				{
					if(!ShouldWrite())
						return true;
						
					// A scratch bag force-derived from the current base gives each entry's
					// default, so only real customisations are written.
					ColorBag defaults = new ColorBag();
					defaults.ApplyBaseColor(this["Base"], true);
					
					writer.WriteStartElement("Colors");
					
					// The base goes in a lower-case "base" attribute, and only when it differs
					// from the theme default.
					if(this["Base"] != SuperFormTheme.DefaultBaseColor)
						writer.WriteAttributeString("base", ColorCodec.ఐ(this["Base"]));
						
					foreach(DictionaryEntry entry in Dictionary)
					{
						Color color = (Color)entry.Value;
						string key = entry.Key as string;
						
						// Each stored entry becomes an attribute named by its key, and only when
						// it differs from the derived default.
						if(defaults[key] != color)
							writer.WriteAttributeString(key, ColorCodec.ఐ(color));
					}
					
					writer.WriteEndElement();
					return true;
				}
				
				/// <summary>
				/// Note the side effect: an empty base is first replaced with the theme default
				/// through the indexer, which re-derives the palette.
				/// </summary>
				internal override bool ShouldWrite()
				{
					if(this["Base"] == Color.Empty)
						this["Base"] = SuperFormTheme.DefaultBaseColor;
						
					if(this["Base"] != SuperFormTheme.DefaultBaseColor)
						return true;
					
					ColorBag defaults = new ColorBag();
					defaults.ApplyBaseColor(this["Base"], true);
					
					foreach(DictionaryEntry entry in Dictionary)
					{
						Color color = (Color)entry.Value;
						string key = entry.Key as string;
						
						// Returns true at the first entry that differs from its derived default;
						// returns false only when every entry matches.
						if(defaults[key] != color)
							return true;
					}
					
					return false;
				}
				
				/// <summary>
				/// The bag is cleared before the element name is checked, so a reader not on
				/// "Colors" returns false and leaves the bag empty.
				/// </summary>
				internal override bool ReadXml(XmlReader reader)
				{
					ArgumentChecker.aly(reader, "reader");
					
					aam();
					Dictionary.Clear();
					
					if(reader.Name != "Colors")
						return false;
						
					if(reader.MoveToFirstAttribute())
					{
						do
						{
							// Every attribute becomes an entry under its own name, decoded by
							// ColorCodec.ve, including the "base" attribute.
							Dictionary[reader.Name] = ColorCodec.ve(reader.Value);
						}
							while(reader.MoveToNextAttribute());
					}
					
					// Moves the reader past the Colors element; child nodes are not read as
					// colours.
					reader.Read();
					return true;
				}
				
				/// <summary>
				/// With force false, entries equal to the old base's defaults are cleared first so
				/// the fills below re-derive them. With force true, every derived entry is
				/// overwritten.
				/// </summary>
				public void ApplyBaseColor(Color baseColor, bool force)
				{
					if(!force)
					{
						ColorBag defaults = new ColorBag();
						defaults.ApplyBaseColor(this["Base"], true);
						
						aan();
						
						foreach(DictionaryEntry entry in defaults.Dictionary)
						{
							// "Base" is skipped here; other entries matching the old default
							// become Empty, while user-changed ones survive. For example, a
							// BaseLight set by hand stays, and an untouched BaseDark is
							// re-derived.
							if(string.Compare(entry.Key as string, "Base", true) != 0 && this[entry.Key as string] == defaults[entry.Key as string])
								this[entry.Key as string] = Color.Empty;
						}

                        this.అ();
					}
					
					// Base is stored with aak rather than the indexer, because the indexer's
					// "Base" branch would call this method again.
					aak("Base", baseColor);
					
					if(force || this["BaseLight"] == Color.Empty)
						this["BaseLight"] = ColorCodec.ఊ(baseColor, ((byte)(32)));
					
					if(force || this["BaseLightLight"] == Color.Empty)
						this["BaseLightLight"] = ColorCodec.ఊ(baseColor, ((byte)(64)));
						
					if(force || this["BaseHigh"] == Color.Empty)
						this["BaseHigh"] = ColorCodec.ఋ(baseColor, ((byte)(32)));
						
					if(force || this["BaseHighHigh"] == Color.Empty)
						this["BaseHighHigh"] = ColorCodec.ఋ(baseColor, ((byte)(64)));
						
					if(force || this["BaseHighHighHigh"] == Color.Empty)
						this["BaseHighHighHigh"] = ColorCodec.ఋ(baseColor, ((byte)(160)));
						
					// ControlPaint.Dark darkens by the given fraction, so BaseDark is 5% darker
					// than the base and BaseDarkDark 30% darker.
					if(force || this["BaseDark"] == Color.Empty)
						this["BaseDark"] = ControlPaint.Dark(baseColor, 0.05f);
						
					if(force || this["BaseDarkDark"] == Color.Empty)
						this["BaseDarkDark"] = ControlPaint.Dark(baseColor, 0.3f);
						
					if(force || this["BaseHighlight"] == Color.Empty)
						this["BaseHighlight"] = ColorCodec.ఊ(baseColor, ((byte)(192)));
						
					if(force || this["Text"] == Color.Empty)
						this["Text"] = Color.White;
						
					if(force || this["GlassPanelText"] == Color.Empty)
						this["GlassPanelText"] = Color.Black;
						
					if(force || this["GlassPanelHighlightText"] == Color.Empty)
						this["GlassPanelHighlightText"] = baseColor;
						
					if(force || this["FooterText"] == Color.Empty)
						this["FooterText"] = Color.Black;
						
					if(force || this["Footer"] == Color.Empty)
						this["Footer"] = Color.FromArgb(204, 204, 220);
						
					if(force || this["FooterFade"] == Color.Empty)
						this["FooterFade"] = Color.White;
						
					if(force || this["WebPanel"] == Color.Empty)
						this["WebPanel"] = Color.FromArgb(240, 240, 240);
						
					if(force || this["WebSide"] == Color.Empty)
						this["WebSide"] = baseColor;
						
					if(force || this["WebText"] == Color.Empty)
						this["WebText"] = Color.Black;
						
					// This copies Text, so it must stay after the Text fill above.
					if(force || this["WebSideText"] == Color.Empty)
						this["WebSideText"] = this["Text"];
						
					// Panel is never derived; PanelFade is filled only when a Panel colour already
					// exists.
					if(this["Panel"] != Color.Empty)
					{
						if(force || this["PanelFade"] == Color.Empty)
							this["PanelFade"] = ColorCodec.ఊ(this["Panel"], ((byte)(32)));
					}
				}
			}
	/// <summary>
	/// String property bag written as name/value pairs inside a "Properties" element.
	/// </summary>
	[System.Serializable]
			internal sealed class PropertyBag : Bag
			{
				public PropertyBag() : base("Property")
				{}
				
				public string this[string name]
				{
					get
					{
						return ah(name, new string[0]) as string;
					}
					
					// Any string, null included, is passed straight to aak.
					set
					{
						aak(name, value);
					}
				}
				
				public string this[string name, params string[] inherit]
				{
					get
					{
						return ah(name, inherit) as string;
					}
				}
				
				/// <summary>
				/// Entries with a null value are skipped, so each Property element written has both
				/// attributes.
				/// </summary>
				internal override bool WriteXml(XmlWriter writer, ConnectionState state) 
				{
					ArgumentChecker.aly(writer, "writer");
					
					if(!ShouldWrite())
						return true;
					
					writer.WriteStartElement("Properties");
						
					foreach(DictionaryEntry entry in Dictionary)
					{
						if(entry.Value == null)
							continue;
							
						writer.WriteStartElement("Property");
						writer.WriteAttributeString("name", entry.Key as string);
						writer.WriteAttributeString("value", entry.Value as string);
						writer.WriteEndElement();
					}
					
					writer.WriteEndElement();
					return true;
				}
				
				/// <summary>
				/// Clears the bag first, then returns false if the reader is not on a "Properties"
				/// element.
				/// </summary>
				internal override bool ReadXml(XmlReader reader)
				{
					ArgumentChecker.aly(reader, "reader");
					
					aam();
					Dictionary.Clear();
					
					if(reader.Name != "Properties")
						return false;
						
					// An empty `<Properties/>` is stepped over and counts as a successful read
					// with no entries.
					if(reader.IsEmptyElement)
					{
						reader.Read();
						return true;
					}
						
					reader.Read();
					
					while(!reader.EOF)
					{
						reader.MoveToContent();
						
						if(reader.IsStartElement())
						{
							switch(reader.Name)
							{
								case "Property":
										string name = reader.GetAttribute("name");
										string value = reader.GetAttribute("value");
										
										// A Property element missing either attribute stops the
										// read and returns false.
										if(name == null || value == null)
											return false;
											
										Dictionary[name] = value;
										reader.Read();
								break;
								
								// Unknown child elements are skipped whole.
								default: reader.Skip();
									break;
							}
						}
						else
						{
							// The first non-start node, normally the closing Properties tag, is
							// consumed and ends the loop.
							reader.Read();
							break;
						}
					}
					
					return true;
				}
			}
}

/*
 * Stores named images in the base bag's dictionary, either as bitmaps or as URL strings that are
 * loaded when first read. Lookups try the given name and then each fallback name in order, and the
 * first entry that yields a bitmap wins. Images loaded from URLs are cached per URL in
 * _externalImages. The XML form is an Images element holding Image children, each with a url
 * attribute or base64 PNG data.
 */
using System;
using System.Collections;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Xml;

namespace ZaltaVex.Licensing.v3 {
	[Serializable]
	internal sealed class ImageBag : Bag {
		private Hashtable _externalImages = new Hashtable();

		public ImageBag() : base("Image") { }

		public Bitmap this[string name] {
			get { return ResolveValue( name ) as Bitmap; }
			set {
				// Drops the cached image of the URL this name held, so setting a URL again later
				// reloads it.
				string oldName = GetUrl( name );

				if( oldName != null ) _externalImages.Remove( oldName );
				Set( name, value );
			}
		}
		public Bitmap this[string name, params string[] inherit] {
			get { return ResolveValue( name, inherit ) as Bitmap; }
		}

		internal override bool WriteXml( XmlWriter xmlWriter, ConnectionState attribute ) {
			ArgumentChecker.IsNotNull( xmlWriter, "writer" );
			if ( !HasData ) return true;
			xmlWriter.WriteStartElement( "Images" );
			foreach ( DictionaryEntry entry in Dictionary ) {
				Image img = entry.Value as Image;
				string url = entry.Value as string;
				string imgName = entry.Key as string;

				// Entries that are neither an image nor a string are left out of the XML.
				if ( img == null && url == null ) continue;
				xmlWriter.WriteStartElement( "Image" );
				xmlWriter.WriteAttributeString( "name", imgName );
				if ( url != null ) {
					xmlWriter.WriteAttributeString( "url", url );
				} else {
					// The width times height value only sets the stream's starting capacity.
					using ( MemoryStream stream = new MemoryStream( img.Width * img.Height ) ) {
						img.Save( stream, ImageFormat.Png );
						stream.Flush();
						string data = Convert.ToBase64String( stream.ToArray() );
						xmlWriter.WriteCData( data );
					}
				}
				xmlWriter.WriteEndElement();
			}
			xmlWriter.WriteEndElement();

			return true;
		}

		internal override bool ReadXml( XmlReader xmlReader ) {
			ArgumentChecker.IsNotNull( xmlReader, "reader" );

			// Existing entries are cleared even when the element turns out not to be Images and
			// false is returned.
			ClearCache();
			Dictionary.Clear();
			if ( xmlReader.Name != "Images" ) return false;
			if ( xmlReader.IsEmptyElement ) {
				xmlReader.Read();
				return true;
			}

			xmlReader.Read();

			// Reading stops at the first node that is not a start element, such as the closing
			// Images tag, and moves past it.
			while ( !xmlReader.EOF ) {
				xmlReader.MoveToContent();
				if ( xmlReader.IsStartElement() ) {
					switch( xmlReader.Name ) {
						case "Image":
							string name = xmlReader.GetAttribute( "name" );
							if ( name == null ) return false;
							name = name.Trim();
							string url = xmlReader.GetAttribute( "url" );
							if ( url != null ) {
								Dictionary.Add( name, url );
								xmlReader.Read();
							} else {
								if ( xmlReader.IsEmptyElement ) return false;
								xmlReader.Read();
								byte[] data = Convert.FromBase64String( xmlReader.ReadString() );
								xmlReader.Read();
								using( MemoryStream stream = new MemoryStream( data ) ) {
									// Copying into a new Bitmap lets the stream be disposed, since
									// an image from Image.FromStream needs its stream to stay
									// open.
									using( Image loaded = Image.FromStream( stream ) ) {
										Image img = new Bitmap( loaded );
										Dictionary.Add( name, img );
									}
								}
							}
							break;
						default:
							xmlReader.Skip();
							break;
					}

				} else {
					xmlReader.Read();
					break;
				}
			}

			return true;
		}

		public void SetUrl( string name, string url ) {
			Set( name, (object)url );
		}

		protected override object ResolveValue( string name, params string[] inherit ) {
			object image = ParseCachedImage( Dictionary[ name ] );
			if( image != null ) return image;

			if( inherit != null && inherit.Length > 0 ) {
				foreach( string fallback in inherit ) {
					image = ParseCachedImage( Dictionary[ fallback ] );
					if( image != null ) return image;
				}
			}

			return null;
		}

		private object ParseCachedImage( object val ) {
			string url = val as string;
			if( url != null ) {
				val = _externalImages[ url ];
				if( val == null ) {
					val = ValueConverter.GetBitmapFromUrl( url );
					if( !url.StartsWith( "licres://" ) ) {
						if( val == null ) {
							_externalImages[ url ] = new object();
						} else {
							_externalImages[ url ] = val;
						}
					}
				}
			}

			return val as Bitmap;
		}

		public string GetUrl( string name, params string[] inherit ) {
			object val = Dictionary[ name ];
			// The first non-null entry decides the result, so a name holding a bitmap returns null
			// without checking the fallback names.
			if( val != null ) return val as string;

			if( inherit != null && inherit.Length > 0 ) {
				foreach( string fallback in inherit ) {
					val = Dictionary[ fallback ];
					if( val != null ) return val as string;
				}
			}

			return null;
		}
	}
}

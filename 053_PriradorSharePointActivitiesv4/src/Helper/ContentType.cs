/*
 * Maps file extensions to MIME content type strings using a fixed in-memory table. The static
 * constructor fills a Hashtable once, before any static member is first used. ResolveByPath takes
 * the last extension of a path with Path.GetExtension and passes it to Resolve. Resolve normalises
 * the extension through CleanupExtension and looks it up, falling back to the settable Default.
 * The table and Default are process-wide static state, so changing Default affects every later
 * caller. A private registry reader formats Add statements from the machine's MIME database in the
 * same shape as the constructor's entries.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Prirador.SharePoint.Activities.v4.Helper
{
	/// <summary>
	/// Provides a class to resolve a content type from a file extension.
	/// </summary>
	/// <remarks>
	/// Content types come from a compiled list of extension to content type mappings,
	/// which is filled once when the class constructor is called.
	/// </remarks>
	internal static class ContentType
	{
		//white space characters list taken from http://en.wikipedia.org/wiki/Whitespace_character 
		private static char[] WhitespaceChars = {'.', '\u0009', '\u000A', '\u000B', '\u000C', '\u000D', '\u0020', '\u0085', '\u00A0',
			'\u1680', '\u2000', '\u2001', '\u2002', '\u2003', '\u2004', '\u2005', '\u2006', '\u2007', '\u2008',
			'\u2009', '\u200A', '\u200B', '\u2028', '\u2029', '\u3000', '\uFEFF'};

		// Dictionary to hold content types indexed by extension name
		private static Hashtable _contentTypeNameByExtensionDictionary = new Hashtable(256);
		/// <summary>
		/// Backing value for the Default property, returned by Resolve whenever an extension has no
		/// entry in the table.
		/// </summary>
		private static String _default = "application/octet-stream";

		/// <summary>
		/// This is a helper method for manually reading registry information
		/// to determine how the common MIME types have been configured.
		/// It can be used to rebuild the static dictionary list above.
		/// </summary>
		/// <remarks>
		/// This information can provide some context as to where the static resolution information
		/// above.
		/// </remarks>
		private static void ReadContentTypesFromRegister()
		{
			// Collects one formatted Add statement per content type subkey that carries an
			// Extension value.
			StringBuilder sb = new StringBuilder();
			// The false argument opens the key read-only. Each subkey name below it is a content
			// type string, which is used as the value in the generated line.
			RegistryKey contentTypes = Registry.ClassesRoot.OpenSubKey("MIME\\Database\\Content Type", false);
			foreach (string key in contentTypes.GetSubKeyNames())
			{
				// The using block releases each subkey handle after it is read. The parent key is
				// closed separately once the loop ends.
				using (RegistryKey currentKey = contentTypes.OpenSubKey(key))
				{
					// GetValue returns null when the subkey has no Extension value, so content
					// types without an extension produce no line.
					string extension = (string)currentKey.GetValue("Extension");
					if (extension != null)
					{
						// Substring(1) drops the leading dot so the key has the same dotless form
						// that Resolve looks up. For example, a subkey "application/pdf" with
						// Extension ".pdf" yields an Add line with "pdf" and "application/pdf".
						sb.AppendFormat(" _contentTypeNameByExtensionDictionary.Add(\"{0}\", \"{1}\");\r\n", extension.Substring(1), key);
					}
				}
			}
			// Releases the parent key opened above, after all subkeys have been visited.
			contentTypes.Close();
		}

		/// <summary>
		/// This method populates _contentTypeNameByExtensionDictionary from the compiled list of Content Type
		/// to Extension mappings.
		/// </summary>
		static ContentType()
        {
			// The field initialisers run before this body, so the Hashtable already exists here.
			// Hashtable.Add throws ArgumentException on a duplicate key, so repeating an extension
			// anywhere in this list would make type initialisation fail, and every later use of
			// the class would throw TypeInitializationException. A key can only be found if it is
			// lower-case and has no surrounding dots or whitespace, because Resolve normalises its
			// input to that form before looking it up.
			_contentTypeNameByExtensionDictionary.Add("fif", "application/fractals");
			_contentTypeNameByExtensionDictionary.Add("spl", "application/futuresplash");
			_contentTypeNameByExtensionDictionary.Add("hta", "application/hta");
			_contentTypeNameByExtensionDictionary.Add("hqx", "application/mac-binhex40");
			_contentTypeNameByExtensionDictionary.Add("infopathxml", "application/ms-infopath.xml");
			_contentTypeNameByExtensionDictionary.Add("vsi", "application/ms-vsi");
			_contentTypeNameByExtensionDictionary.Add("doc", "application/msword");
			_contentTypeNameByExtensionDictionary.Add("pdf", "application/pdf");
			_contentTypeNameByExtensionDictionary.Add("p10", "application/pkcs10");
			_contentTypeNameByExtensionDictionary.Add("p7m", "application/pkcs7-mime");
			_contentTypeNameByExtensionDictionary.Add("p7s", "application/pkcs7-signature");
			_contentTypeNameByExtensionDictionary.Add("cer", "application/pkix-cert");
			_contentTypeNameByExtensionDictionary.Add("crl", "application/pkix-crl");
			_contentTypeNameByExtensionDictionary.Add("ps", "application/postscript");
			_contentTypeNameByExtensionDictionary.Add("sch", "application/schdpl32");
			_contentTypeNameByExtensionDictionary.Add("sdp", "application/sdp");
			_contentTypeNameByExtensionDictionary.Add("setpay", "application/set-payment-initiation");
			_contentTypeNameByExtensionDictionary.Add("setreg", "application/set-registration-initiation");
			_contentTypeNameByExtensionDictionary.Add("acrobatsecuritysettings", "application/vnd.adobe.acrobat-security-settings");
			_contentTypeNameByExtensionDictionary.Add("pdfxml", "application/vnd.adobe.pdfxml");
			_contentTypeNameByExtensionDictionary.Add("pdx", "application/vnd.adobe.pdx");
			_contentTypeNameByExtensionDictionary.Add("xdp", "application/vnd.adobe.xdp+xml");
			_contentTypeNameByExtensionDictionary.Add("xfd", "application/vnd.adobe.xfd+xml");
			_contentTypeNameByExtensionDictionary.Add("xfdf", "application/vnd.adobe.xfdf");
			_contentTypeNameByExtensionDictionary.Add("fdf", "application/vnd.fdf");
			_contentTypeNameByExtensionDictionary.Add("xls", "application/vnd.ms-excel");
			_contentTypeNameByExtensionDictionary.Add("mpf", "application/vnd.ms-mediapackage");
			_contentTypeNameByExtensionDictionary.Add("rels", "application/vnd.ms-package.relationships+xml");
			_contentTypeNameByExtensionDictionary.Add("sst", "application/vnd.ms-pki.certstore");
			_contentTypeNameByExtensionDictionary.Add("pko", "application/vnd.ms-pki.pko");
			_contentTypeNameByExtensionDictionary.Add("cat", "application/vnd.ms-pki.seccat");
			_contentTypeNameByExtensionDictionary.Add("stl", "application/vnd.ms-pki.stl");
			_contentTypeNameByExtensionDictionary.Add("ppt", "application/vnd.ms-powerpoint");
			_contentTypeNameByExtensionDictionary.Add("mpp", "application/vnd.ms-project");
			_contentTypeNameByExtensionDictionary.Add("pub", "application/vnd.ms-publisher");
			_contentTypeNameByExtensionDictionary.Add("wpl", "application/vnd.ms-wpl");
			_contentTypeNameByExtensionDictionary.Add("xps", "application/vnd.ms-xpsdocument");
			_contentTypeNameByExtensionDictionary.Add("ods", "application/vnd.oasis.opendocument.spreadsheet");
			_contentTypeNameByExtensionDictionary.Add("odt", "application/vnd.oasis.opendocument.text");
			_contentTypeNameByExtensionDictionary.Add("odm", "application/vnd.oasis.opendocument.text-master");
			_contentTypeNameByExtensionDictionary.Add("oth", "application/vnd.oasis.opendocument.text-web");
			_contentTypeNameByExtensionDictionary.Add("oxt", "application/vnd.openofficeorg.extension");
			_contentTypeNameByExtensionDictionary.Add("sdc", "application/vnd.stardivision.calc");
			_contentTypeNameByExtensionDictionary.Add("sds", "application/vnd.stardivision.chart");
			_contentTypeNameByExtensionDictionary.Add("vor", "application/vnd.stardivision.writer");
			_contentTypeNameByExtensionDictionary.Add("sgl", "application/vnd.stardivision.writer-global");
			_contentTypeNameByExtensionDictionary.Add("sxc", "application/vnd.sun.xml.calc");
			_contentTypeNameByExtensionDictionary.Add("sxw", "application/vnd.sun.xml.writer");
			_contentTypeNameByExtensionDictionary.Add("sxg", "application/vnd.sun.xml.writer.global");
			_contentTypeNameByExtensionDictionary.Add("torrent", "application/x-bittorrent");
			// Single-letter keys work like any other. A file named "data.Z" gives ".Z", which is
			// normalised to "z" and resolves to application/x-compress.
			_contentTypeNameByExtensionDictionary.Add("z", "application/x-compress");
			_contentTypeNameByExtensionDictionary.Add("tgz", "application/x-compressed");
			_contentTypeNameByExtensionDictionary.Add("dir", "application/x-director");
			_contentTypeNameByExtensionDictionary.Add("gps", "application/x-gom-skin");
			_contentTypeNameByExtensionDictionary.Add("gz", "application/x-gzip");
			_contentTypeNameByExtensionDictionary.Add("uin", "application/x-icq");
			_contentTypeNameByExtensionDictionary.Add("pnq", "application/x-icq-pnq");
			_contentTypeNameByExtensionDictionary.Add("scm", "application/x-icq-scm");
			_contentTypeNameByExtensionDictionary.Add("ins", "application/x-internet-signup");
			_contentTypeNameByExtensionDictionary.Add("iii", "application/x-iphone");
			_contentTypeNameByExtensionDictionary.Add("jnlp", "application/x-java-jnlp-file");
			_contentTypeNameByExtensionDictionary.Add("jtx", "application/x-jtx+xps");
			_contentTypeNameByExtensionDictionary.Add("latex", "application/x-latex");
			_contentTypeNameByExtensionDictionary.Add("nix", "application/x-mix-transfer");
			_contentTypeNameByExtensionDictionary.Add("amc", "application/x-mpeg");
			_contentTypeNameByExtensionDictionary.Add("asx", "application/x-mplayer2");
			// The key is the whole extension text, so "setup.application" gives ".application",
			// which is normalised to "application" and matches this entry.
			_contentTypeNameByExtensionDictionary.Add("application", "application/x-ms-application");
			_contentTypeNameByExtensionDictionary.Add("vsto", "application/x-ms-vsto");
			_contentTypeNameByExtensionDictionary.Add("wmd", "application/x-ms-wmd");
			_contentTypeNameByExtensionDictionary.Add("wmz", "application/x-ms-wmz");
			_contentTypeNameByExtensionDictionary.Add("xbap", "application/x-ms-xbap");
			_contentTypeNameByExtensionDictionary.Add("pcif", "application/x-pcif");
			_contentTypeNameByExtensionDictionary.Add("pinstall", "application/x-picasa-detect");
			_contentTypeNameByExtensionDictionary.Add("p12", "application/x-pkcs12");
			_contentTypeNameByExtensionDictionary.Add("p7b", "application/x-pkcs7-certificates");
			_contentTypeNameByExtensionDictionary.Add("p7r", "application/x-pkcs7-certreqresp");
			_contentTypeNameByExtensionDictionary.Add("qtl", "application/x-quicktimeplayer");
			_contentTypeNameByExtensionDictionary.Add("rtsp", "application/x-rtsp");
			_contentTypeNameByExtensionDictionary.Add("swf", "application/x-shockwave-flash");
			_contentTypeNameByExtensionDictionary.Add("skype", "application/x-skype");
			_contentTypeNameByExtensionDictionary.Add("sparc", "application/x-sparc");
			_contentTypeNameByExtensionDictionary.Add("sit", "application/x-stuffit");
			_contentTypeNameByExtensionDictionary.Add("tar", "application/x-tar");
			_contentTypeNameByExtensionDictionary.Add("man", "application/x-troff-man");
			// Values are returned exactly as stored, including any parameter suffix such as the
			// one on this entry.
			_contentTypeNameByExtensionDictionary.Add("xpi", "application/x-xpinstall;app=firefox");
			_contentTypeNameByExtensionDictionary.Add("zip", "application/x-zip-compressed");
			_contentTypeNameByExtensionDictionary.Add("xaml", "application/xaml+xml");
			_contentTypeNameByExtensionDictionary.Add("aac", "audio/aac");
			_contentTypeNameByExtensionDictionary.Add("ac3", "audio/ac3");
			_contentTypeNameByExtensionDictionary.Add("aiff", "audio/aiff");
			_contentTypeNameByExtensionDictionary.Add("AMR", "audio/AMR");
			_contentTypeNameByExtensionDictionary.Add("au", "audio/basic");
			_contentTypeNameByExtensionDictionary.Add("mid", "audio/mid");
			_contentTypeNameByExtensionDictionary.Add("mp3", "audio/mp3");
			_contentTypeNameByExtensionDictionary.Add("m3u", "audio/mpegurl");
			_contentTypeNameByExtensionDictionary.Add("qcp", "audio/vnd.qcelp");
			_contentTypeNameByExtensionDictionary.Add("wav", "audio/wav");
			_contentTypeNameByExtensionDictionary.Add("caf", "audio/x-caf");
			_contentTypeNameByExtensionDictionary.Add("gsm", "audio/x-gsm");
			_contentTypeNameByExtensionDictionary.Add("m4a", "audio/x-m4a");
			_contentTypeNameByExtensionDictionary.Add("m4b", "audio/x-m4b");
			_contentTypeNameByExtensionDictionary.Add("m4p", "audio/x-m4p");
			_contentTypeNameByExtensionDictionary.Add("wax", "audio/x-ms-wax");
			_contentTypeNameByExtensionDictionary.Add("wma", "audio/x-ms-wma");
			// Lookups match whole keys only. "jpg" maps to image/jpeg, but ".jpeg" has no entry of
			// its own and resolves to Default.
			_contentTypeNameByExtensionDictionary.Add("bmp", "image/bmp");
			_contentTypeNameByExtensionDictionary.Add("gif", "image/gif");
			_contentTypeNameByExtensionDictionary.Add("jpg", "image/jpeg");
			_contentTypeNameByExtensionDictionary.Add("jp2", "image/jpeg2000");
			_contentTypeNameByExtensionDictionary.Add("pict", "image/pict");
			_contentTypeNameByExtensionDictionary.Add("png", "image/png");
			_contentTypeNameByExtensionDictionary.Add("tif", "image/tiff");
			_contentTypeNameByExtensionDictionary.Add("mdi", "image/vnd.ms-modi");
			_contentTypeNameByExtensionDictionary.Add("ico", "image/x-icon");
			_contentTypeNameByExtensionDictionary.Add("pntg", "image/x-macpaint");
			_contentTypeNameByExtensionDictionary.Add("qtif", "image/x-quicktime");
			_contentTypeNameByExtensionDictionary.Add("sgi", "image/x-sgi");
			_contentTypeNameByExtensionDictionary.Add("targa", "image/x-targa");
			_contentTypeNameByExtensionDictionary.Add("dwfx", "model/vnd.dwfx+xps");
			_contentTypeNameByExtensionDictionary.Add("ics", "text/calendar");
			_contentTypeNameByExtensionDictionary.Add("css", "text/css");
			// Keys are strings, so an all-digit extension such as ".323" matches this entry after
			// its dot is trimmed.
			_contentTypeNameByExtensionDictionary.Add("323", "text/h323");
			_contentTypeNameByExtensionDictionary.Add("htm", "text/html");
			_contentTypeNameByExtensionDictionary.Add("uls", "text/iuls");
			_contentTypeNameByExtensionDictionary.Add("txt", "text/plain");
			_contentTypeNameByExtensionDictionary.Add("wsc", "text/scriptlet");
			_contentTypeNameByExtensionDictionary.Add("htt", "text/webviewhtml");
			_contentTypeNameByExtensionDictionary.Add("htc", "text/x-component");
			_contentTypeNameByExtensionDictionary.Add("iqy", "text/x-ms-iqy");
			_contentTypeNameByExtensionDictionary.Add("odc", "text/x-ms-odc");
			_contentTypeNameByExtensionDictionary.Add("rqy", "text/x-ms-rqy");
			_contentTypeNameByExtensionDictionary.Add("vcf", "text/x-vcard");
			_contentTypeNameByExtensionDictionary.Add("xml", "text/xml");
			_contentTypeNameByExtensionDictionary.Add("3gp", "video/3gpp");
			_contentTypeNameByExtensionDictionary.Add("3g2", "video/3gpp2");
			_contentTypeNameByExtensionDictionary.Add("avi", "video/avi");
			_contentTypeNameByExtensionDictionary.Add("flc", "video/flc");
			_contentTypeNameByExtensionDictionary.Add("mp4", "video/mp4");
			_contentTypeNameByExtensionDictionary.Add("mpg", "video/mpeg");
			_contentTypeNameByExtensionDictionary.Add("mov", "video/quicktime");
			_contentTypeNameByExtensionDictionary.Add("sdv", "video/sd-video");
			_contentTypeNameByExtensionDictionary.Add("m4v", "video/x-m4v");
			_contentTypeNameByExtensionDictionary.Add("wm", "video/x-ms-wm");
			_contentTypeNameByExtensionDictionary.Add("wmv", "video/x-ms-wmv");
			_contentTypeNameByExtensionDictionary.Add("wmx", "video/x-ms-wmx");
			_contentTypeNameByExtensionDictionary.Add("wvx", "video/x-ms-wvx");
			// The order of Add calls has no effect on lookups, so new entries can go anywhere in
			// this constructor as long as their keys stay unique.
			_contentTypeNameByExtensionDictionary.Add("xlam", "application/ms-excel.addin.macroEnabled.12");
			_contentTypeNameByExtensionDictionary.Add("xlsb", "application/vnd.ms-excel.sheet.binary.macroEnabled.12");
			_contentTypeNameByExtensionDictionary.Add("xlsm", "application/vnd.ms-excel.sheet.macroEnabled.12");
			_contentTypeNameByExtensionDictionary.Add("xltm", "application/vnd.ms-excel.template.macroEnabled.12");
			_contentTypeNameByExtensionDictionary.Add("pptm", "application/vnd.ms-powerpoint.presentation.macroEnabled.12");
			_contentTypeNameByExtensionDictionary.Add("ppsm", "application/vnd.ms-powerpoint.slideshow.macroEnabled.12");
			_contentTypeNameByExtensionDictionary.Add("potm", "application/vnd.ms-powerpoint.template.macroEnabled.12");
			_contentTypeNameByExtensionDictionary.Add("docm", "application/vnd.ms-word.document.macroEnabled.12");
			_contentTypeNameByExtensionDictionary.Add("pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation");
			_contentTypeNameByExtensionDictionary.Add("ppsx", "application/vnd.openxmlformats-officedocument.presentationml.slideshow");
			_contentTypeNameByExtensionDictionary.Add("potx", "application/vnd.openxmlformats-officedocument.presentationml.template");
			_contentTypeNameByExtensionDictionary.Add("xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
			_contentTypeNameByExtensionDictionary.Add("xltx", "application/vnd.openxmlformats-officedocument.spreadsheetml.template");
			_contentTypeNameByExtensionDictionary.Add("docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
		}

		// Clean up extension
		private static string CleanupExtension(string Extension)
		{
			// ToLower runs first, then Trim strips WhitespaceChars from both ends. Because '.' is
			// in that set, the leading dot from Path.GetExtension is removed as well. Example: "
			// .PDF\t" becomes " .pdf\t" and then "pdf". Trim only touches the ends, so characters
			// inside the extension stay. A null argument throws NullReferenceException at ToLower.
			return Extension.ToLower().Trim(WhitespaceChars);
		}

		/// <summary>
		/// Resolves headers from path passed in.
		/// </summary>
		public static string ResolveByPath(String Path)
		{
			// GetExtension returns only the last extension with its dot. "backup.tar.GZ" gives
			// ".GZ", which becomes "gz" and resolves to application/x-gzip. A path with no
			// extension gives an empty string, which falls through to Default. A null path makes
			// GetExtension return null, and Resolve then throws in CleanupExtension.
			return Resolve(System.IO.Path.GetExtension(Path));
		}

		/// <summary>
		/// Resolve the content type using the file extension specified.
		/// </summary>
		public static String Resolve(String Extension)
		{
			// The parameter is overwritten with its normalised form. The Hashtable compares keys
			// case-sensitively, so this step is what lets input "PDF" match the key "pdf".
			Extension = CleanupExtension(Extension);

			// A hit returns the stored string. A miss returns whatever Default holds at that
			// moment: "xyz" gives application/octet-stream unless Default has been changed.
			if (_contentTypeNameByExtensionDictionary.ContainsKey(Extension))
			{
				return (string)_contentTypeNameByExtensionDictionary[Extension];
			}
			else
			{
				//set application/octet-stream as default value
				return Default;
			}
        }
        /// <summary>
        /// Gets or sets the default Content Type.
        /// </summary>
        public static String Default
		{
			get
			{
				return _default;
			}
			// The setter replaces the default for every caller in the process and does no
			// validation. Setting it to null makes Resolve return null for unknown extensions.
			set
			{
				_default = value;
			}
		}
	}
}

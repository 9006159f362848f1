/*
 * Maps file names or bare extensions to MIME content-type strings using a static table that the
 * static constructor fills once. GetContentType takes the extension from a path and passes it to
 * GetContentTypeForExtension. That method normalizes it through NormalizeExtension, looks it up in
 * the table, and falls back to DefaultContentType when nothing matches. The table and the default
 * are shared static state for the whole process, so setting DefaultContentType changes the result
 * of every later miss for every caller.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Windows.Forms.Design;
using System.Drawing.Design;

namespace Prirador.Sharepoint.Activities {
/// <summary>
/// Static, so there is no instance to create or dispose; the first use of any member runs the
/// static constructor and the table is complete before any lookup.
/// </summary>
internal static class ContentTypeResolver
{
    /// <summary>
    /// Characters that NormalizeExtension strips from both ends of an extension before lookup; only
    /// characters at the ends are removed, never ones in the middle.
    /// </summary>
    private static char[] trimChars = { (char)0x2e, (char)0x9, (char)0xa, (char)0xb, (char)0xc, (char)0xd, (char)0x20, (char)0x85, (char)0xa0, (char)0x1680, (char)0x2000, (char)0x2001, (char)0x2002, (char)0x2003, (char)0x2004, (char)0x2005, (char)0x2006, (char)0x2007, (char)0x2008, (char)0x2009, (char)0x200a, (char)0x200b, (char)0x2028, (char)0x2029, (char)0x3000, (char)0xfeff };
    /// <summary>
    /// Lowercase extension keys mapped to content-type strings; the capacity given is only an
    /// initial size hint, and the table can hold more entries. Hashtable's default comparer is
    /// case-sensitive, so the lowercase keys here and the lowercasing in NormalizeExtension must
    /// stay in step.
    /// </summary>
    private static Hashtable contentTypes = new Hashtable(0x100);
    /// <summary>
    /// Returned by GetContentTypeForExtension for any extension not in the table, including the
    /// empty one that a file name without an extension produces.
    /// </summary>
    private static string defaultContentType = "application/octet-stream";

    /// <summary>
    /// Hashtable.Add throws ArgumentException on a key that is already present, so any new entry
    /// that repeats an existing key makes type initialization fail and breaks every member of the
    /// class. New keys must be lowercase, or NormalizeExtension's output will never match them.
    /// </summary>
    static ContentTypeResolver()
    {
        contentTypes.Add("fif", "application/fractals");
        contentTypes.Add("spl", "application/futuresplash");
        contentTypes.Add("hta", "application/hta");
        contentTypes.Add("hqx", "application/mac-binhex40");
        contentTypes.Add("infopathxml", "application/ms-infopath.xml");
        contentTypes.Add("vsi", "application/ms-vsi");
        contentTypes.Add("doc", "application/msword");
        contentTypes.Add("pdf", "application/pdf");
        contentTypes.Add("p10", "application/pkcs10");
        contentTypes.Add("p7m", "application/pkcs7-mime");
        contentTypes.Add("p7s", "application/pkcs7-signature");
        contentTypes.Add("cer", "application/pkix-cert");
        contentTypes.Add("crl", "application/pkix-crl");
        contentTypes.Add("ps", "application/postscript");
        contentTypes.Add("sch", "application/schdpl32");
        contentTypes.Add("sdp", "application/sdp");
        contentTypes.Add("setpay", "application/set-payment-initiation");
        contentTypes.Add("setreg", "application/set-registration-initiation");
        contentTypes.Add("acrobatsecuritysettings", "application/vnd.adobe.acrobat-security-settings");
        contentTypes.Add("pdfxml", "application/vnd.adobe.pdfxml");
        contentTypes.Add("pdx", "application/vnd.adobe.pdx");
        contentTypes.Add("xdp", "application/vnd.adobe.xdp+xml");
        contentTypes.Add("xfd", "application/vnd.adobe.xfd+xml");
        contentTypes.Add("xfdf", "application/vnd.adobe.xfdf");
        contentTypes.Add("fdf", "application/vnd.fdf");
        contentTypes.Add("xls", "application/vnd.ms-excel");
        contentTypes.Add("mpf", "application/vnd.ms-mediapackage");
        contentTypes.Add("rels", "application/vnd.ms-package.relationships+xml");
        contentTypes.Add("sst", "application/vnd.ms-pki.certstore");
        contentTypes.Add("pko", "application/vnd.ms-pki.pko");
        contentTypes.Add("cat", "application/vnd.ms-pki.seccat");
        contentTypes.Add("stl", "application/vnd.ms-pki.stl");
        contentTypes.Add("ppt", "application/vnd.ms-powerpoint");
        contentTypes.Add("mpp", "application/vnd.ms-project");
        contentTypes.Add("pub", "application/vnd.ms-publisher");
        contentTypes.Add("wpl", "application/vnd.ms-wpl");
        contentTypes.Add("xps", "application/vnd.ms-xpsdocument");
        contentTypes.Add("ods", "application/vnd.oasis.opendocument.spreadsheet");
        contentTypes.Add("odt", "application/vnd.oasis.opendocument.text");
        contentTypes.Add("odm", "application/vnd.oasis.opendocument.text-master");
        contentTypes.Add("oth", "application/vnd.oasis.opendocument.text-web");
        contentTypes.Add("oxt", "application/vnd.openofficeorg.extension");
        contentTypes.Add("sdc", "application/vnd.stardivision.calc");
        contentTypes.Add("sds", "application/vnd.stardivision.chart");
        contentTypes.Add("vor", "application/vnd.stardivision.writer");
        contentTypes.Add("sgl", "application/vnd.stardivision.writer-global");
        contentTypes.Add("sxc", "application/vnd.sun.xml.calc");
        contentTypes.Add("sxw", "application/vnd.sun.xml.writer");
        contentTypes.Add("sxg", "application/vnd.sun.xml.writer.global");
        contentTypes.Add("torrent", "application/x-bittorrent");
        contentTypes.Add("z", "application/x-compress");
        contentTypes.Add("tgz", "application/x-compressed");
        contentTypes.Add("dir", "application/x-director");
        contentTypes.Add("gps", "application/x-gom-skin");
        contentTypes.Add("gz", "application/x-gzip");
        contentTypes.Add("uin", "application/x-icq");
        contentTypes.Add("pnq", "application/x-icq-pnq");
        contentTypes.Add("scm", "application/x-icq-scm");
        contentTypes.Add("ins", "application/x-internet-signup");
        contentTypes.Add("iii", "application/x-iphone");
        contentTypes.Add("jnlp", "application/x-java-jnlp-file");
        contentTypes.Add("jtx", "application/x-jtx+xps");
        contentTypes.Add("latex", "application/x-latex");
        contentTypes.Add("nix", "application/x-mix-transfer");
        contentTypes.Add("amc", "application/x-mpeg");
        contentTypes.Add("asx", "application/x-mplayer2");
        contentTypes.Add("application", "application/x-ms-application");
        contentTypes.Add("vsto", "application/x-ms-vsto");
        contentTypes.Add("wmd", "application/x-ms-wmd");
        contentTypes.Add("wmz", "application/x-ms-wmz");
        contentTypes.Add("xbap", "application/x-ms-xbap");
        contentTypes.Add("pcif", "application/x-pcif");
        contentTypes.Add("pinstall", "application/x-picasa-detect");
        contentTypes.Add("p12", "application/x-pkcs12");
        contentTypes.Add("p7b", "application/x-pkcs7-certificates");
        contentTypes.Add("p7r", "application/x-pkcs7-certreqresp");
        contentTypes.Add("qtl", "application/x-quicktimeplayer");
        contentTypes.Add("rtsp", "application/x-rtsp");
        contentTypes.Add("swf", "application/x-shockwave-flash");
        contentTypes.Add("skype", "application/x-skype");
        contentTypes.Add("sparc", "application/x-sparc");
        contentTypes.Add("sit", "application/x-stuffit");
        contentTypes.Add("tar", "application/x-tar");
        contentTypes.Add("man", "application/x-troff-man");
        contentTypes.Add("xpi", "application/x-xpinstall;app=firefox");
        contentTypes.Add("zip", "application/x-zip-compressed");
        contentTypes.Add("xaml", "application/xaml+xml");
        contentTypes.Add("aac", "audio/aac");
        contentTypes.Add("ac3", "audio/ac3");
        contentTypes.Add("aiff", "audio/aiff");
        contentTypes.Add("amr", "audio/AMR");
        contentTypes.Add("au", "audio/basic");
        contentTypes.Add("mid", "audio/mid");
        contentTypes.Add("mp3", "audio/mp3");
        contentTypes.Add("m3u", "audio/mpegurl");
        contentTypes.Add("qcp", "audio/vnd.qcelp");
        contentTypes.Add("wav", "audio/wav");
        contentTypes.Add("caf", "audio/x-caf");
        contentTypes.Add("gsm", "audio/x-gsm");
        contentTypes.Add("m4a", "audio/x-m4a");
        contentTypes.Add("m4b", "audio/x-m4b");
        contentTypes.Add("m4p", "audio/x-m4p");
        contentTypes.Add("wax", "audio/x-ms-wax");
        contentTypes.Add("wma", "audio/x-ms-wma");
        contentTypes.Add("bmp", "image/bmp");
        contentTypes.Add("gif", "image/gif");
        contentTypes.Add("jpg", "image/jpeg");
        contentTypes.Add("jp2", "image/jpeg2000");
        contentTypes.Add("pict", "image/pict");
        contentTypes.Add("png", "image/png");
        contentTypes.Add("tif", "image/tiff");
        contentTypes.Add("mdi", "image/vnd.ms-modi");
        contentTypes.Add("ico", "image/x-icon");
        contentTypes.Add("pntg", "image/x-macpaint");
        contentTypes.Add("qtif", "image/x-quicktime");
        contentTypes.Add("sgi", "image/x-sgi");
        contentTypes.Add("targa", "image/x-targa");
        contentTypes.Add("dwfx", "model/vnd.dwfx+xps");
        contentTypes.Add("ics", "text/calendar");
        contentTypes.Add("css", "text/css");
        contentTypes.Add("323", "text/h323");
        contentTypes.Add("htm", "text/html");
        contentTypes.Add("uls", "text/iuls");
        contentTypes.Add("txt", "text/plain");
        contentTypes.Add("wsc", "text/scriptlet");
        contentTypes.Add("htt", "text/webviewhtml");
        contentTypes.Add("htc", "text/x-component");
        contentTypes.Add("iqy", "text/x-ms-iqy");
        contentTypes.Add("odc", "text/x-ms-odc");
        contentTypes.Add("rqy", "text/x-ms-rqy");
        contentTypes.Add("vcf", "text/x-vcard");
        contentTypes.Add("xml", "text/xml");
        contentTypes.Add("3gp", "video/3gpp");
        contentTypes.Add("3g2", "video/3gpp2");
        contentTypes.Add("avi", "video/avi");
        contentTypes.Add("flc", "video/flc");
        contentTypes.Add("mp4", "video/mp4");
        contentTypes.Add("mpg", "video/mpeg");
        contentTypes.Add("mov", "video/quicktime");
        contentTypes.Add("sdv", "video/sd-video");
        contentTypes.Add("m4v", "video/x-m4v");
        contentTypes.Add("wm", "video/x-ms-wm");
        contentTypes.Add("wmv", "video/x-ms-wmv");
        contentTypes.Add("wmx", "video/x-ms-wmx");
        contentTypes.Add("wvx", "video/x-ms-wvx");
        contentTypes.Add("xlam", "application/ms-excel.addin.macroEnabled.12");
        contentTypes.Add("xlsb", "application/vnd.ms-excel.sheet.binary.macroEnabled.12");
        contentTypes.Add("xlsm", "application/vnd.ms-excel.sheet.macroEnabled.12");
        contentTypes.Add("xltm", "application/vnd.ms-excel.template.macroEnabled.12");
        contentTypes.Add("pptm", "application/vnd.ms-powerpoint.presentation.macroEnabled.12");
        contentTypes.Add("ppsm", "application/vnd.ms-powerpoint.slideshow.macroEnabled.12");
        contentTypes.Add("potm", "application/vnd.ms-powerpoint.template.macroEnabled.12");
        contentTypes.Add("docm", "application/vnd.ms-word.document.macroEnabled.12");
        contentTypes.Add("pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation");
        contentTypes.Add("ppsx", "application/vnd.openxmlformats-officedocument.presentationml.slideshow");
        contentTypes.Add("potx", "application/vnd.openxmlformats-officedocument.presentationml.template");
        contentTypes.Add("xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        contentTypes.Add("xltx", "application/vnd.openxmlformats-officedocument.spreadsheetml.template");
        contentTypes.Add("docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
    }

    /// <summary>
    /// Brings caller input into the form the table keys use. A null extension fails at ToLower with
    /// a NullReferenceException, because nothing checks for null first.
    /// </summary>
    private static string NormalizeExtension(string extension)
    {
        // ToLower uses the current culture, so the lowercased form can differ between cultures for
        // some letters. Trimming runs after lowercasing; neither step depends on the other's order
        // for the characters in trimChars.
        return extension.ToLower().Trim(trimChars);
    }

    /// <summary>
    /// The file name is only parsed, never opened, so the file need not exist. Example: "notes" has
    /// no extension, GetExtension returns an empty string, and the result is DefaultContentType.
    /// </summary>
    public static string GetContentType(string fileName)
    {
        // Path.GetExtension returns null for a null file name, and that null then fails inside
        // NormalizeExtension. It can also throw for paths with characters it rejects, depending on
        // the framework version.
        return GetContentTypeForExtension(System.IO.Path.GetExtension(fileName));
    }

    /// <summary>
    /// Accepts an extension in any letter case, e.g. "PDF" becomes "pdf", matches the table, and
    /// returns "application/pdf". An unknown extension such as "xyz" returns the current default.
    /// </summary>
    public static string GetContentTypeForExtension(string extension)
    {
        extension = NormalizeExtension(extension);
        // ContainsKey then the indexer is two lookups; Hashtable's indexer alone would return null
        // for a missing key, which this check keeps from reaching callers as a content type.
        if (contentTypes.ContainsKey(extension))
        {
            return (string)contentTypes[extension];
        }
        // Read through the property rather than the field, so the value reflects any assignment
        // made through the setter.
        return ContentTypeResolver.DefaultContentType;
    }

    /// <summary>
    /// Process-wide setting: a value assigned here is seen by all later lookups from every caller.
    /// </summary>
    public static string DefaultContentType
    {
        get
        {
            return defaultContentType;
        }
        set
        {
            // The value is stored without checking; assigning null or an empty string makes every
            // unmatched extension return that value.
            defaultContentType = value;
        }
    }
}
}

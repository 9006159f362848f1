/*
 * Converts "rgb(r,g,b)" text to ARGB integers, supplies two client-side JavaScript functions that
 * paint a preview element with a chosen colour, and reads the list of selectable colours from
 * colors.xml. GetColorList caches the parsed list in the current request's HttpContext.Items, so a
 * successfully loaded file is read once per request.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Web;
using System.Xml;

namespace Prirador.ResourceUtilization {
    internal class ColorHelper {
        internal const string LayoutsPath = "~/_layouts/15/Prirador.ResourceUtilization/";
        private const string COLORS_DATASOURCE_KEY = "__ColorsDataSource";

        /// <summary>
        /// Expects text shaped like "rgb(r,g,b)". After trimming and lowercasing, the first four
        /// characters are skipped, and the three numbers are cut at the two commas and the closing
        /// parenthesis. For example, " RGB(10, 20, 30) " gives "10", " 20" and " 30", which yields
        /// opaque (10,20,30).
        /// </summary>
        public static int ParseArgb(string color_string) {
            color_string = color_string.Trim().ToLower();
            var sR = color_string.Substring(4, color_string.IndexOf(",") - 4);
            color_string = color_string.Substring(color_string.IndexOf(",") + 1);
            var sG = color_string.Substring(0, color_string.IndexOf(","));
            color_string = color_string.Substring(color_string.IndexOf(",") + 1);
            var sB = color_string.Substring(0, color_string.IndexOf(")"));
            int colorArgb;
            Color c = Color.Empty;
            colorArgb = c.ToArgb();
            try {
                // A non-numeric part, or a value outside 0 to 255, throws here. The catch then
                // keeps the fallback Color.Empty.ToArgb(), which is 0.
                colorArgb = Color.FromArgb(int.Parse(sR), int.Parse(sG), int.Parse(sB)).ToArgb();
            } catch { }
            return colorArgb;
        }

        /// <summary>
        /// onColorChange turns each input's value into two hex digits (5 gives "05") and sets the
        /// preview element's background to "#rrggbb". It does this only when all four elements
        /// exist.
        /// </summary>
        public static string GetColorChangeScript() {
            return @"
function onColorChange(idDiv, idRed, idGreen, idBlue) {
		var obj = document.getElementById(idDiv);
		var objR = document.getElementById(idRed);
		var objG = document.getElementById(idGreen);
		var objB = document.getElementById(idBlue);
		if (obj && objR && objG && objB) {
			try {
				var hexR = parseInt(objR.value).toString(16);
				hexR = (hexR.length < 2) ? '0' + hexR : hexR;
				var hexG = parseInt(objG.value).toString(16);
				hexG = (hexG.length < 2) ? '0' + hexG : hexG;
				var hexB = parseInt(objB.value).toString(16);
				hexB = (hexB.length < 2) ? '0' + hexB : hexB;
				obj.style.backgroundColor = '#' + hexR + hexG + hexB;
			}
			catch (ex) {  }
		};
	}
";
        }

        /// <summary>
        /// BtnChangeColor splits an "rgb(r,g,b)" string, writes the three parts into the input
        /// fields, and paints the preview element the same way as onColorChange.
        /// </summary>
        public static string GetBtnChangeColorScript() {
            return @"
function BtnChangeColor(colorRgb,idDiv, idRed, idGreen, idBlue) {
 					var obj = document.getElementById(idDiv);
					var objR = document.getElementById(idRed);
					var objG = document.getElementById(idGreen);
					var objB = document.getElementById(idBlue);
					if (obj && objR && objG && objB) {
			try
			{
						var splitResult = colorRgb.substring(4).replace(')','').split(',');
            
						objR.value = splitResult[0];
						objG.value = splitResult[1];
						objB.value = splitResult[2];

						var hexR = parseInt(splitResult[0]).toString(16);
						hexR = (hexR.length < 2) ? '0' + hexR : hexR;
						var hexG = parseInt(splitResult[1]).toString(16);
						hexG = (hexG.length < 2) ? '0' + hexG : hexG;
						var hexB = parseInt(splitResult[2]).toString(16);
						hexB = (hexB.length < 2) ? '0' + hexB : hexB;
						obj.style.backgroundColor = '#' + hexR + hexG + hexB;
			}
			catch(ex) { }
            

						return false;
					};          
				}
			";
        }

        /// <summary>
        /// Returns an empty list when there is no HTTP context. Otherwise each child element of
        /// colors.xml contributes its "value" attribute, in document order.
        /// </summary>
        public static ArrayList GetColorList() {
            ArrayList colors = new ArrayList();
            if (HttpContext.Current == null) {
                return colors;
            }
            if (HttpContext.Current.Items.Contains(COLORS_DATASOURCE_KEY)) {
                colors = (ArrayList)(HttpContext.Current.Items[COLORS_DATASOURCE_KEY]);
            } else {
                XmlDocument doc = new XmlDocument();
                // A null resolver keeps the loader from fetching external DTDs or entities named
                // in the file.
                doc.XmlResolver = null;
                try {
                    doc.Load(HttpContext.Current.Server.MapPath(LayoutsPath + "colors.xml"));
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes) {
                        colors.Add(node.Attributes["value"].Value);
                    }
                    // Caching happens only after the whole file is read. On any failure the
                    // exception is swallowed, the items added so far are returned and nothing is
                    // cached, so the next call retries.
                    HttpContext.Current.Items.Add(COLORS_DATASOURCE_KEY, colors);
                } catch { }
            }
            return colors;
        }
    }
}

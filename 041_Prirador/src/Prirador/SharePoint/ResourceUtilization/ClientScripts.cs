/*
 * Supplies the pieces of a color picker: two JavaScript functions returned as strings for
 * registering on a page, a parser that turns an "rgb(r, g, b)" string into an ARGB integer, and a
 * list of preset colors read from colors.xml. Both scripts turn three numeric input values into a
 * #rrggbb background on a target element, and the button variant first copies a preset's
 * components into those inputs. The preset list is cached in the request's Items once it loads, so
 * later calls in the same request reuse it.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;

using Prirador.SharePoint;
using Microsoft.SharePoint;
using System.Collections;
using System.Xml;

namespace Prirador.SharePoint.ResourceUtilization
{
	// Methods for building color control's script
	internal class ClientScripts
	{
		/// <summary>
		/// Application-relative folder; MapPath resolves it against the site, and colors.xml is
		/// read from it.
		/// </summary>
		internal const string LayoutsRoot = "~/_layouts/Prirador.ResourceUtilization/";
		/// <summary>
		/// Key under which the preset list stays in HttpContext.Items for the rest of the request.
		/// </summary>
		private const string ColorsDataSourceKey = "__ColorsDataSource";

		/// <summary>
		/// Returns ARGB value of color
		/// </summary>
		/// <param name="value">Color in format rgb (r, g, b)</param>
		/// <returns>ARGB value</returns>
		public static int ParseColorArgb(string value)
		{
			value = value.Trim().ToLower();
			// Assumes a four-character "rgb(" prefix, two commas and a closing parenthesis,
			// because only the number conversion is guarded. For "rgb(255, 128, 0)" the parts are
			// "255", " 128" and " 0", and int.Parse accepts the leading spaces.
			string r = value.Substring(4, value.IndexOf(",") - 4);
			value = value.Substring(value.IndexOf(",") + 1);
			string g = value.Substring(0, value.IndexOf(","));
			value = value.Substring(value.IndexOf(",") + 1);
			string b = value.Substring(0, value.IndexOf(")"));
			int color = System.Drawing.Color.Empty.ToArgb();
			try
			{
				// A non-numeric part or a value outside 0 to 255 throws here and leaves the empty
				// color's value; FromArgb sets alpha to 255.
				color = System.Drawing.Color.FromArgb(int.Parse(r), int.Parse(g), int.Parse(b)).ToArgb();
			}catch{}
			return color;
		}
		/// <summary>
		/// Each component is padded to two hex digits, so inputs 5, 128 and 0 give #058000.
		/// </summary>
		public static string GetColorChangeScript()
		{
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
		/// Strips the first four characters and the ")" of a string like "rgb(r,g,b)", splits on
		/// commas, fills the three inputs and paints the element as onColorChange does.
		/// </summary>
		public static string GetBtnChangeColorScript()
		{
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
		/// Colors data source
		/// </summary>
		public static ArrayList GetColorList()
		{ 
			ArrayList colors = new ArrayList();
			if (HttpContext.Current == null)
				return colors;
			// Reuse the list already built in this request.
			if (HttpContext.Current.Items.Contains(ColorsDataSourceKey))
				colors = (ArrayList)HttpContext.Current.Items[ColorsDataSourceKey];
			else
			{
				XmlDocument doc = new XmlDocument();
				// External resources referenced by the XML are not resolved.
				doc.XmlResolver = null;
				try
				{
					doc.Load(HttpContext.Current.Server.MapPath(LayoutsRoot + "colors.xml"));
					// Each child of the root element adds its "value" attribute as one string.
					foreach (XmlNode node in doc.DocumentElement.ChildNodes)
						colors.Add(node.Attributes["value"].Value);
					// Cached only after a full load; if loading fails, the list, possibly partly
					// filled, is returned uncached and the next call tries again.
					HttpContext.Current.Items.Add(ColorsDataSourceKey, colors);
				}
				catch { }
			}
			return colors;
		}
	}
}

/*
 * Holds serializable color-coding rules for tasks and helpers for a color picker. A
 * ColorCodingInfo groups ColorCodingCondition filters with optional ARGB color integers and a
 * flag. GeneralConstant parses "rgb(r,g,b)" strings into ARGB integers and emits two client-side
 * JavaScript functions that keep red, green and blue inputs in step with a preview element. It
 * also loads predefined color values from colors.xml and caches them for the current request.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Collections;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Xml;

namespace Prirador.SharePoint.TaskManager
{
    [Serializable]
    public class ColorCodingCondition
    {
        public ColorCodingCondition()
        {
            // FieldType is not set here, so it stays null until assigned.
            FieldName = string.Empty;
            FilterOperator = FilterOperatorType.Equal;
            FilterValue = string.Empty;
        }


        public string FieldName { get; set; }
        public String FieldType { get; set; }
        public FilterOperatorType FilterOperator { get; set; }
        public string FilterValue { get; set; }
    }

    [Serializable]
    public class ColorCodingInfo
    {
        public ColorCodingInfo()
        {
            Name = string.Empty;
            Conditions = new List<ColorCodingCondition>();
        }

        public string Name { get; set; }
        public List<ColorCodingCondition> Conditions { get; set; }

        /// <summary>
        /// All four colors start as null because the constructor does not set them.
        /// </summary>
        public Int32? TaskColor { get; set; }
        public Int32? TaskProgressColor { get; set; }
        public Int32? BackgroundColor { get; set; }
        public Int32? ForegroundColor { get; set; }
        public FlagType Flag { get; set; }
    }

    internal class GeneralConstant
    {
        internal const string TaskManagerContextPath = "~/_layouts/15/Prirador.SharePoint.TaskManager/";

        const string __colorsDataSource = "__ColorsDataSource";

        /// <summary>
        /// Expects text shaped like "rgb(r,g,b)": it skips the first four characters, then cuts at
        /// each comma and the closing parenthesis. For " RGB(255, 0, 10) " it trims and lowercases
        /// the text, takes "255", " 0" and " 10", and int.Parse accepts the leading spaces. Only
        /// the parsing and Color.FromArgb step is inside the try block.
        /// </summary>
        public static int FromRgbString(string color)
        {
            color = color.Trim().ToLower();
            var r = color.Substring(4, color.IndexOf(",") - 4);
            color = color.Substring(color.IndexOf(",") + 1);
            var green = color.Substring(0, color.IndexOf(","));
            color = color.Substring(color.IndexOf(",") + 1);
            var blue = color.Substring(0, color.IndexOf(")"));

            // Stays 0 (Color.Empty's ARGB value) when a component is not a number or lies outside
            // 0–255.
            var result = Color.Empty.ToArgb();
            
            try
            {
                result = Color.FromArgb(int.Parse(r), int.Parse(green),
                    int.Parse(blue)).ToArgb();
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Each input value is converted to hex and padded to two digits, so 5 becomes "05", giving
        /// a "#rrggbb" background for the preview element.
        /// </summary>
        public static string GetColorUpdateScript()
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
        /// Splits colorRgb after its "rgb(" prefix, writes the three parts into the inputs, then
        /// colors the preview the same way as onColorChange. It returns false only when all four
        /// elements are found.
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
        /// Outside an HTTP request there is no context to read the file or cache it, so an empty
        /// list is returned.
        /// </summary>
        public static ArrayList GetPredefinedColors()
        {
            ArrayList list = new ArrayList();
            if (HttpContext.Current == null)
            {
                return list;            
            }

            // The list is cached in HttpContext.Items, so colors.xml is read at most once per
            // request that succeeds.
            if (HttpContext.Current.Items.Contains(__colorsDataSource))
            {
                list = (ArrayList)HttpContext.Current.Items[__colorsDataSource];
            }
            else
            {
                XmlDocument doc = new XmlDocument();
                // With a null resolver, the document does not fetch external DTDs or entities.
                doc.XmlResolver = null;
                try
                {
                    doc.Load(HttpContext.Current.Server.MapPath(TaskManagerContextPath + "colors.xml"));
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        // Every child node must have a "value" attribute; otherwise the exception
                        // ends the loop.
                        list.Add(node.Attributes["value"].Value);
                    }
                    // The list is cached only after the whole file loads. After a failure, the
                    // partial list is returned uncached, so the next call reads the file again.
                    HttpContext.Current.Items.Add(__colorsDataSource, list);
                }
                catch
                { 
                }
            }

            return list;
        }

    }

}

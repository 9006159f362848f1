using System.Collections.Generic;
using System.Drawing;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.ImageSlider.Utils.Helpers
{
    /// <summary>The colour picker's helpers: "rgb(r,g,b)" strings, its palette and its two client scripts.</summary>
    internal static class ColorHelpers
    {
        /// <summary>"rgb(r,g,b)" as an ARGB number; anything else gives the empty colour.</summary>
        internal static int ParseArgbFromRgbString(string rgb)
        {
            try
            {
                var parts = rgb.Trim().Substring(4).TrimEnd(')').Split(',');
                return Color.FromArgb(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2])).ToArgb();
            }
            catch { return Color.Empty.ToArgb(); }
        }

        /// <summary>The palette buttons, each an "rgb(r,g,b)" colour.</summary>
        internal static List<string> LoadColorsDataSource()
        {
            var colors = new List<string>();
            foreach (var c in new[] { Color.White, Color.Black, Color.Silver, Color.Gray, Color.Red, Color.Maroon, Color.Yellow, Color.Olive,
                                      Color.Lime, Color.Green, Color.Aqua, Color.Teal, Color.Blue, Color.Navy, Color.Fuchsia, Color.Purple })
                colors.Add(string.Format("rgb({0},{1},{2})", c.R, c.G, c.B));
            return colors;
        }

        /// <summary>BtnChangeColor(color, div, red, green, blue): puts a palette colour into the sample and the three boxes.</summary>
        internal static string ButtonChangeColorScript()
        {
            return @"
function BtnChangeColor(color, idDiv, idRed, idGreen, idBlue) {
    var m = /(\d+)\D+(\d+)\D+(\d+)/.exec(color);
    if (!m) return;
    document.getElementById(idRed).value = m[1];
    document.getElementById(idGreen).value = m[2];
    document.getElementById(idBlue).value = m[3];
    onColorChange(idDiv, idRed, idGreen, idBlue);
}";
        }

        /// <summary>onColorChange(div, red, green, blue): paints the sample with the typed colour.</summary>
        internal static string ColorChangeScript()
        {
            return @"
function onColorChange(idDiv, idRed, idGreen, idBlue) {
    var r = document.getElementById(idRed), g = document.getElementById(idGreen), b = document.getElementById(idBlue);
    var div = document.getElementById(idDiv);
    if (div && r && g && b) div.style.backgroundColor = 'rgb(' + parseInt(r.value) + ',' + parseInt(g.value) + ',' + parseInt(b.value) + ')';
}";
        }

        internal static void SelectListItemByValue(ListControl list, string value)
        {
            var item = list.Items.FindByValue(value);
            if (item == null) return;
            list.ClearSelection();
            item.Selected = true;
        }
    }
}

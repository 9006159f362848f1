/*
 * Hands out colours from a fixed queue of thirteen hex strings, each returned once in insertion
 * order, plus three fixed colours that can be fetched any number of times.
 */
using System.Collections.Generic;
using System.Linq;

internal class ColorPalette
{
    #region .ctor

    internal ColorPalette()
    {
        _Colors.Add("#ffc90e");
        _Colors.Add("#ff8c00");
        _Colors.Add("#9CCC65");
        _Colors.Add("#b4a0ff");
        _Colors.Add("#00B294");
        _Colors.Add("#107c10");
        _Colors.Add("#bad80a");
        _Colors.Add("#ffb900");
        _Colors.Add("#33FFFF");
        _Colors.Add("#993333");
        _Colors.Add("#336699");
        _Colors.Add("#5C6BC0");
        _Colors.Add("#27AE60");
    }

    #endregion

    #region Methods

    internal string GetRedColor()
    {
        return "#d54130";
    }

    internal string GetGreenColor()
    {
        return "#88B04B";
    }

    internal string GetBlueColor()
    {
        return "#4cabe1";
    }

    /// <summary>
    /// Removes the first entry, so each call returns the next colour in constructor order; once all
    /// thirteen are taken, every later call returns "#fff".
    /// </summary>
    internal string TakeNextColor()
    {
        if (_Colors.Count > 0)
        {
            string color = _Colors.First();
            _Colors.Remove(color);
            return color;
        }
        else return "#fff";
    }

    private List<string> _Colors = new List<string>();

    #endregion
}

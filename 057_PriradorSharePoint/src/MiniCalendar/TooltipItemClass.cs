/*
 * Holds one tooltip entry: a display name, its value, and flags for whether the entry has a
 * picture or a location; both constructors only assign fields.
 */
namespace Prirador.SharePoint.MiniCalendar
{
    public class TooltipItemClass
    {
        public string Name;
        public string Value;
        public bool HasPicture;
        public bool HasLocation;

        public TooltipItemClass()
        {
        }

        public TooltipItemClass(string name, string value, bool hasLocation, bool hasPicture)
        {
            Name = name;
            Value = value;
            HasLocation = hasLocation;
            HasPicture = hasPicture;
        }
    }
}

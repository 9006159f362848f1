/*
 * Two plain holders of CSS class names keyed by a theme name. ThemeInfo carries classes for a
 * container and for the hour, minute and second parts, and ThemeDigitalInfo carries a container
 * class and a text class. Neither class holds any logic; each field is read and written through a
 * property.
 */
namespace Prirador.ClockAndWeather.WebPart
{
    public class ThemeInfo
    {
        private string _name;
        private string _cssClassContainer;
        private string _cssClassHours;
        private string _cssClassMinutes;
        private string _cssClassSeconds;

        public string Name { get { return _name; } set { _name = value; } }
        public string CssClassContainer { get { return _cssClassContainer; } set { _cssClassContainer = value; } }
        public string CssClassHours { get { return _cssClassHours; } set { _cssClassHours = value; } }
        public string CssClassMinutes { get { return _cssClassMinutes; } set { _cssClassMinutes = value; } }
        public string CssClassSeconds { get { return _cssClassSeconds; } set { _cssClassSeconds = value; } }

        public ThemeInfo() { }
        public ThemeInfo(string name) : this() { this.Name = name; }
        /// <summary>
        /// Each longer constructor calls the next shorter one and then sets one more field. So
        /// ThemeInfo("a", "b", "c") sets Name, CssClassContainer and CssClassHours, and leaves
        /// CssClassMinutes and CssClassSeconds null.
        /// </summary>
        public ThemeInfo(string name, string cssClassContainer) : this(name) { this.CssClassContainer = cssClassContainer; }
        public ThemeInfo(string name, string cssClassContainer, string cssClassHours) : this(name, cssClassContainer) { this.CssClassHours = cssClassHours; }
        public ThemeInfo(string name, string cssClassContainer, string cssClassHours, string cssClassMinutes) : this(name, cssClassContainer, cssClassHours) { this.CssClassMinutes = cssClassMinutes; }
        public ThemeInfo(string name, string cssClassContainer, string cssClassHours, string cssClassMinutes, string cssClassSeconds) : this(name, cssClassContainer, cssClassHours, cssClassMinutes) { this.CssClassSeconds = cssClassSeconds; }
    }

    public class ThemeDigitalInfo
    {
        private string _name;
        private string _cssClassContainer;
        private string _cssClassText;

        public string Name { get { return _name; } set { _name = value; } }
        public string CssClassContainer { get { return _cssClassContainer; } set { _cssClassContainer = value; } }
        public string CssClassText { get { return _cssClassText; } set { _cssClassText = value; } }

        public ThemeDigitalInfo() { }
        public ThemeDigitalInfo(string name) : this() { this.Name = name; }
        /// <summary>
        /// Chained the same way as the ThemeInfo constructors, so any class name not passed in
        /// stays null.
        /// </summary>
        public ThemeDigitalInfo(string name, string cssClassContainer) : this(name) { this.CssClassContainer = cssClassContainer; }
        public ThemeDigitalInfo(string name, string cssClassContainer, string cssClassText) : this(name, cssClassContainer) { this.CssClassText = cssClassText; }
    }
}

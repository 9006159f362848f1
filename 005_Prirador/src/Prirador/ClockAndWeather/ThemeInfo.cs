namespace Prirador.ClockAndWeather
{
    /// <summary>
    /// Represents class for UI theme configuration setup.
    /// </summary>
    public class ThemeInfo
    {
        private string _name;
        private string _cssClassContainer;
        private string _cssClassHours;
        private string _cssClassMinutes;
        private string _cssClassSeconds;
        private string _secArrowColor;
        private string _minHourArrowColor;

        /// <summary>
        /// Initializes a new instance of the <see cref="ThemeInfo"/> class.
        /// </summary>
        public ThemeInfo()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThemeInfo"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public ThemeInfo(string name) : this()
        {
            Name = name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThemeInfo"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="containerClass">The container class.</param>
        public ThemeInfo(string name, string containerClass)
            : this(name)
        {
            CssClassContainer = containerClass;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThemeInfo"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="containerClass">The container class.</param>
        /// <param name="classHours">The class hours.</param>
        public ThemeInfo(string name, string containerClass, string classHours)
            : this(name, containerClass)
        {
            CssClassHours = classHours;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThemeInfo"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="containerClass">The container class.</param>
        /// <param name="classHours">The class hours.</param>
        /// <param name="classMinutes">The class minutes.</param>
        public ThemeInfo(string name, string containerClass, string classHours,string classMinutes)
            : this(name, containerClass,classHours)
        {
            CssClassMinutes = classMinutes;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThemeInfo"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="containerClass">The container class.</param>
        /// <param name="classHours">The class hours.</param>
        /// <param name="classMinutes">The class minutes.</param>
        /// <param name="classSeconds">The class seconds.</param>
        public ThemeInfo(string name, string containerClass, string classHours, string classMinutes, string classSeconds)
            : this(name, containerClass, classHours,classMinutes)
        {
            CssClassSeconds = classSeconds;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThemeInfo"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="containerClass">The container class.</param>
        /// <param name="classHours">The class hours.</param>
        /// <param name="classMinutes">The class minutes.</param>
        /// <param name="classSeconds">The class seconds.</param>
        /// <param name="arrowSeconds">The arrow seconds.</param>
        /// <param name="arrowHours">The arrow hours.</param>
        public ThemeInfo(string name, string containerClass, string classHours, string classMinutes, string classSeconds, string arrowSeconds, string arrowHours)
            : this(name, containerClass, classHours, classMinutes, classSeconds)
        {
            SecArrowColor = arrowSeconds;
            MinHourArrowColor = arrowHours;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Gets or sets the css class container.
        /// </summary>
        /// <value>The css class container.</value>
        public string CssClassContainer
        {
            get { return _cssClassContainer; }
            set { _cssClassContainer = value; }
        }

        /// <summary>
        /// Gets or sets the css class hours.
        /// </summary>
        /// <value>The css class hours.</value>
        public string CssClassHours
        {
            get { return _cssClassHours; }
            set { _cssClassHours = value; }
        }

        /// <summary>
        /// Gets or sets the css class minutes.
        /// </summary>
        /// <value>The css class minutes.</value>
        public string CssClassMinutes
        {
            get { return _cssClassMinutes; }
            set { _cssClassMinutes = value; }
        }

        /// <summary>
        /// Gets or sets the css class seconds.
        /// </summary>
        /// <value>The css class seconds.</value>
        public string CssClassSeconds
        {
            get { return _cssClassSeconds; }
            set { _cssClassSeconds = value; }
        }
        
        /// <summary>
        /// Gets or sets the sec arrow color.
        /// <example>e8452c</example>
        /// </summary>
        /// <value>The sec arrow color.</value>
        public string SecArrowColor
        {
            get { return _secArrowColor; }
            set { _secArrowColor = value; }
        }

        /// <summary>
        /// Gets or sets the min and hour arrow color.
        /// <example>#0a184c</example>
        /// </summary>
        /// <value>The min hour arrow color.</value>
        public string MinHourArrowColor
        {
            get { return _minHourArrowColor; }
            set { _minHourArrowColor = value; }
        }
    }
}

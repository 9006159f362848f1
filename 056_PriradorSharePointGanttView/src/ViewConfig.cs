namespace Prirador.SharePoint.GanttView
{
    /// <summary>
    /// Represents the view configurations.
    /// </summary>
    public class ViewConfig
    {
        // Fields
        private string _width;
        private string _height;
        /// <summary>
        /// Stored as a plain int rather than ViewTimeScaleType; its doc example 2 is the position
        /// of Days in that enum, so the enum order must not change.
        /// </summary>
        private int _defaultTimeScale;
        /// <summary>
        /// Colours are kept as plain ints. No setter here checks a range or format, so any int is
        /// accepted.
        /// </summary>
        private int _taskColor;
        private int _progressBarColor;
        private int _summaryColor;
        private int _milestoneColor;
        private int _splitterPosition;
        private int _stopExpandLevel;
        private int _firstDayOfWeek;
        private int _firstWeekOfYear;
        private bool _showWeekNumbers;
        private bool _showFindAndFilterPanel;
        private int _scrollToTaskMode;
        private bool _showColorCodingLegend;
        private bool _gradient;
        private bool _ganttHLine;
        private bool _showPrintButton;
        /// <summary>
        /// ViewWidth is an int, while Width and Height above are strings such as "800"; the two
        /// width settings are separate members.
        /// </summary>
        private int _viewWidth;
        private int _pagingMode;
        private int _fitDateInterval;
        private int _syncMode;
        /// <summary>
        /// Nullable, unlike SummaryColor, so "not set" stays distinct from a real colour value of
        /// 0.
        /// </summary>
        private int? _summaryTaskBackgroundColor;
        /// <summary>
        /// Same rule as the background colour: null means not set.
        /// </summary>
        private int? _summaryTaskForegroundColor;
        private bool _groupNameInUpperCase;

        /// <summary>
        /// Gets or sets view width.
        /// </summary>
        /// <value>Width, string, for example "800"</value>
        public string Width
        {
            // Every property here is a bare field wrapper with no validation or change
            // notification, so callers must check values themselves.
            get { return _width; }
            set { _width = value; }
        }

        /// <summary>
        /// Gets or sets view height.
        /// </summary>
        /// <value>Height, string, for example "600"</value>
        public string Height
        {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>
        /// Gets or sets default time scale.
        /// </summary>
        /// <value>Default time scale, integer, for example 2 for days.</value>
        public int DefaultTimeScale
        {
            get { return _defaultTimeScale; }
            set { _defaultTimeScale = value; }
        }

        /// <summary>
        /// Gets or sets a color of tasks bars.
        /// </summary>
        /// <value>The color of tasks bars.</value>
        public int TaskColor
        {
            get { return _taskColor; }
            set { _taskColor = value; }
        }

        /// <summary>
        /// Gets or sets a color of bars progress inside tasks.
        /// </summary>
        /// <value>The color of bars progress inside tasks.</value>
        public int ProgressBarColor
        {
            get { return _progressBarColor; }
            set { _progressBarColor = value; }
        }

        /// <summary>
        /// Gets or sets a color of summaries tasks bars.
        /// </summary>
        /// <value>The color of summaries tasks bars.</value>
        public int SummaryColor
        {
            get { return _summaryColor; }
            set { _summaryColor = value; }
        }

        /// <summary>
        /// Gets or sets a color of milestones tasks bars.
        /// </summary>
        /// <value>The color of milestones tasks bars.</value>
        public int MilestoneColor
        {
            get { return _milestoneColor; }
            set { _milestoneColor = value; }
        }

        /// <summary>
        /// Gets or sets a grid width.
        /// </summary>
        /// <value>The grid width.</value>
        public int SplitterPosition
        {
            get { return _splitterPosition; }
            set { _splitterPosition = value; }
        }

        /// <summary>
        /// Gets or sets the stop expand level.
        /// </summary>
        /// <value>The stop expand level.</value>
        public int StopExpandLevel
        {
            get { return _stopExpandLevel; }
            set { _stopExpandLevel = value; }
        }

        /// <summary>
        /// Gets or sets the first day of week.
        /// </summary>
        /// <value>The first day of week.</value>
        public int FirstDayOfWeek
        {
            get { return _firstDayOfWeek; }
            set { _firstDayOfWeek = value; }
        }

        /// <summary>
        /// Gets or sets the first week of year.
        /// </summary>
        /// <value>The first week of year.</value>
        public int FirstWeekOfYear
        {
            get { return _firstWeekOfYear; }
            set { _firstWeekOfYear = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ViewConfig"/> is show week numbers.
        /// </summary>
        /// <value><c>true</c> if show week numbers; otherwise, <c>false</c>.</value>
        public bool ShowWeekNumbers
        {
            get { return _showWeekNumbers; }
            set { _showWeekNumbers = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show find and filter panel].
        /// </summary>
        /// <value><c>true</c> if [show find and filter panel]; otherwise, <c>false</c>.</value>
        public bool ShowFindAndFilterPanel
        {
            get { return _showFindAndFilterPanel; }
            set { _showFindAndFilterPanel = value; }
        }

        /// <summary>
        /// Gets or sets the scroll to task mode.
        /// </summary>
        /// <value>The scroll to task mode.</value>
        public int ScrollToTaskMode
        {
            get { return _scrollToTaskMode; }
            set { _scrollToTaskMode = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show color coding legend].
        /// </summary>
        /// <value><c>true</c> if [show color coding legend]; otherwise, <c>false</c>.</value>
        public bool ShowColorCodingLegend
        {
            get { return _showColorCodingLegend; }
            set { _showColorCodingLegend = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use gradient].
        /// </summary>
        /// <value><c>true</c> if [use gradient]; otherwise, <c>false</c>.</value>
        public bool Gradient
        {
            get { return _gradient; }
            set { _gradient = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show gantt horizontal lines].
        /// </summary>
        /// <value><c>true</c> if [show gantt horizontal lines]; otherwise, <c>false</c>.</value>
        public bool GanttHLine
        {
            get { return _ganttHLine; }
            set { _ganttHLine = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show print button].
        /// </summary>
        /// <value><c>true</c> if [show print button]; otherwise, <c>false</c>.</value>
        public bool ShowPrintButton
        {
            get { return _showPrintButton; }
            set { _showPrintButton = value; }
        }

        /// <summary>
        /// Gets or sets the width of the view.
        /// </summary>
        /// <value>The width of the view.</value>
        public int ViewWidth
        {
            get { return _viewWidth; }
            set { _viewWidth = value; }
        }

        /// <summary>
        /// Gets or sets the paging mode.
        /// </summary>
        /// <value>The paging mode.</value>
        public int PagingMode
        {
            get { return _pagingMode; }
            set { _pagingMode = value; }
        }

        /// <summary>
        /// Gets or sets the fit date interval.
        /// </summary>
        /// <value>The fit date interval.</value>
        public int FitDateInterval
        {
            get { return _fitDateInterval; }
            set { _fitDateInterval = value; }
        }

        /// <summary>
        /// Gets or sets the sync mode.
        /// </summary>
        /// <value>The sync mode.</value>
        public int SyncMode
        {
            get { return _syncMode; }
            set { _syncMode = value; }
        }

        /// <summary>
        /// Gets or sets a color of summaries tasks bars.
        /// </summary>
        /// <value>The color of summaries tasks bars.</value>
        public int? SummaryTaskBackgroundColor
        {
            get { return _summaryTaskBackgroundColor; }
            set { _summaryTaskBackgroundColor = value; }
        }

        /// <summary>
        /// Gets or sets a color of summaries tasks foreground.
        /// </summary>
        /// <value>The color of summaries tasks foreground.</value>
        public int? SummaryTaskForegroundColor
        {
            get { return _summaryTaskForegroundColor; }
            set { _summaryTaskForegroundColor = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [group name should be displayed in upper case].
        /// </summary>
        /// <value><c>true</c> if [group name is in upper case]; otherwise, <c>false</c>.</value>
        public bool GroupNameInUpperCase
        {
            get { return _groupNameInUpperCase; }
            set { _groupNameInUpperCase = value; }
        }
    }
}

/*
 * Serializable record of one calendar event source: its identifier, display name and background
 * colour, set through properties or constructors.
 */
using System;
using System.Drawing;

namespace Prirador.SharePoint.Calendar
{
    [Serializable]
    public class CalendarEventsSource
    {
        /// <summary>
        /// Like the name field, starts empty rather than null, so the parameterless constructor
        /// yields non-null text.
        /// </summary>
        private string _sourceUid = "";

        public string SourceUid
        {
            get { return _sourceUid; }
            set { _sourceUid = value; }
        }
        private string _sourceName = "";

        public string SourceName
        {
            get { return _sourceName; }
            set { _sourceName = value; }
        }
        /// <summary>
        /// Color.Empty marks no chosen colour until the setter or three-argument constructor
        /// replaces it.
        /// </summary>
        private Color _sourceBgColor = Color.Empty;

        public Color SourceBgColor
        {
            get { return _sourceBgColor; }
            set { _sourceBgColor = value; }
        }


        public CalendarEventsSource()
        { }

        /// <summary>
        /// Fields not passed keep their defaults; a null argument is stored as null.
        /// </summary>
        public CalendarEventsSource(string sourceUid)
        {
            _sourceUid = sourceUid;
        }
        public CalendarEventsSource(string sourceUid, string sourceName)
        {
            _sourceUid = sourceUid;
            _sourceName = sourceName;
        }
        public CalendarEventsSource(string sourceUid, string sourceName, Color sourceBgColor)
        {
            _sourceUid = sourceUid;
            _sourceName = sourceName;
            _sourceBgColor = sourceBgColor;
        }
    }
}

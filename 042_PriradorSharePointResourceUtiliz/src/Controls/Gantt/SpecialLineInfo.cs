/*
 * Holds three freely settable values describing one line: the brush to draw it with, the DateTime
 * it belongs to and its tooltip text. Nothing is checked or derived, so a null brush, null text or
 * a default DateTime is stored as given.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System;
    using System.Windows;
    using System.Windows.Media;

    public class SpecialLineInfo
    {
        private Brush lineBrush;
        private DateTime lineDateTime;
        private string toolTipText;

        public Brush LineBrush
        {
            get
            {
                return this.lineBrush;
            }
            set
            {
                this.lineBrush = value;
            }
        }

        public DateTime LineDateTime
        {
            get
            {
                return this.lineDateTime;
            }
            set
            {
                this.lineDateTime = value;
            }
        }

        public string ToolTipText
        {
            get
            {
                return this.toolTipText;
            }
            set
            {
                this.toolTipText = value;
            }
        }
    }
}

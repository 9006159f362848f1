/*
 * Detects a double click on a UI element by timing its left button: each release records the time,
 * and a press 1 to 99 ms later calls the stored handler.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

namespace ListBox_DoubleClick.Evlatia
{
    public class GraphicsUtils
    {
        // Fields
        private long _clickTime;

        /// <summary>
        /// One handler per instance; attaching another target replaces it for every target already
        /// attached to this instance.
        /// </summary>
        private DoubleClickHandler _doubleClickAction;
        // Methods
        public void AttachDoubleClick(object doubleClickTarget, DoubleClickHandler function)
        {
            var target = (UIElement)doubleClickTarget;

            target.MouseLeftButtonUp += target_MouseLeftButtonUp_Clicking;
            target.MouseLeftButtonDown += target_MouseLeftButtonDown_Clicking;

            _doubleClickAction = function;
        }

        void target_MouseLeftButtonUp_Clicking(object sender, MouseButtonEventArgs e)
        {
            // Ticks are 100 ns each, so dividing by 10000 gives milliseconds.
            _clickTime = DateTime.Now.Ticks / 10000;
        }
        void target_MouseLeftButtonDown_Clicking(object sender, MouseButtonEventArgs e)
        {
            long prevClickTime = _clickTime;
            long miliSecNow = DateTime.Now.Ticks / 10000;
            if ((miliSecNow - prevClickTime) < 100 && (miliSecNow - prevClickTime) > 0)
            {
                _doubleClickAction(sender, e);
            }
        }

        // Nested Types
        public delegate void DoubleClickHandler(object sender, MouseButtonEventArgs e);
    }
}

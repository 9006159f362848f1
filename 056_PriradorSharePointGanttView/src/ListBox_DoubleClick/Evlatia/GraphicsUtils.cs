/*
 * Turns two quick left-button events on a UI element into a double-click callback, timing them
 * with millisecond stamps kept in one shared field.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ListBox_DoubleClick.Evlatia
{
    public class GraphicsUtils
    {
        long MouseDowntime;
        public delegate void DoubleClickHandler(object sender, MouseButtonEventArgs e);
        /// <summary>
        /// Only one callback is kept: attaching to a second target replaces it for every target
        /// already attached.
        /// </summary>
        DoubleClickHandler UserFunction;

        public void AttachDoubleClick(object doubleClickTarget, DoubleClickHandler function)
        {
            // The target must be a UIElement or the cast throws.
            UIElement asUIElement = (UIElement)doubleClickTarget;
            asUIElement.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(TargetControl_MouseLeftButtonUp);
            asUIElement.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(TargetControl_MouseLeftButtonDown);
            this.UserFunction = function;
        }

        /// <summary>
        /// The button-up event stores its time in MouseDowntime, and the next button-down is
        /// measured against it.
        /// </summary>
        void TargetControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MouseDowntime = DateTime.Now.Ticks / 10000;
        }

        void TargetControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            // Ticks / 10000 gives milliseconds. Example: up at 5000 and down at 5080 gives 80 and
            // fires; down at 5100 gives 100 and does not; the first press compares against 0 and
            // never fires.
            long MouseUpTime = DateTime.Now.Ticks / 10000;

            if ((MouseUpTime - MouseDowntime) < 100 &&  (MouseUpTime - MouseDowntime) > 0)
            {
                UserFunction(sender, e);
            }
        }
    }
}

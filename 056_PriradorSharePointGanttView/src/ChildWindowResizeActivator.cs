/*
 * Adds a drag gripper to a ChildWindow and remembers the chosen size per window type in isolated
 * storage. Activate finds the "ContentRoot" grid, puts the gripper in its lower-right corner and
 * restores a saved size. Mouse down captures the pointer and records the starting size and point,
 * move resizes from that baseline, and up releases capture and saves. Deactivate removes the
 * gripper and its handlers; without a ContentRoot grid nothing is added and every handler does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Input;

namespace Prirador.SharePoint.GanttView
{
    public class ChildWindowResizeActivator
    {
        private Grid _parentGrid;
        private Size _currentSize;
        private Point _currentPoint;
        private bool _isChanging;
        private Image _resizeImage;
        /// <summary>
        /// Key prefix built in Activate from assembly and type names, so each ChildWindow type
        /// stores its own size.
        /// </summary>
        private string _settingsPrefix = string.Empty;

        public ChildWindowResizeActivator()
        {

        }

        public void Activate(ChildWindow childWindows)
        {
            if (childWindows == null)
            {
                throw new ArgumentNullException("childWindows");
            }
            // The assembly name comes first, as "{assembly}:{type}:", and "Size" is appended to
            // form the storage key.
            _settingsPrefix = String.Format("{1}:{0}:", childWindows.GetType().FullName, childWindows.GetType().Assembly.FullName);

            List<Grid> gList = new List<Grid>();
            // Collects Grid descendants; the first one named ContentRoot becomes the grid that is
            // resized.
            VisualTreeHelpers.CollectDescendants(childWindows, ref gList, true, true);
            foreach (Grid g in gList)
            {
                if (g.Name == "ContentRoot")
                {
                    _parentGrid = g;
                    break;
                }
            }
            if (_parentGrid != null)
            {
                _resizeImage = new Image
                {
                    Name = "resizeGripperImage",
                    Source = new BitmapImage(new Uri("/Images/resizegripper.png", UriKind.RelativeOrAbsolute)),
                    Stretch = Stretch.None,
                    VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Cursor = Cursors.SizeNWSE
                };
                _resizeImage.MouseLeftButtonDown += new MouseButtonEventHandler(_resizeImage_MouseLeftButtonDown);
                _resizeImage.MouseLeftButtonUp += new MouseButtonEventHandler(_resizeImage_MouseLeftButtonUp);
                _resizeImage.MouseMove += new MouseEventHandler(_resizeImage_MouseMove);
                Grid.SetRow(_resizeImage, 1);
                _parentGrid.Children.Add(_resizeImage); ;
                LoadSize();
            }
        }

        public void Deactivate()
        {
            if (_parentGrid != null)
            {
                _parentGrid.Children.Remove(_resizeImage);
                // Fresh delegates with the same target and method compare equal, so these removals
                // detach the handlers added in Activate.
                _resizeImage.MouseLeftButtonDown -= new MouseButtonEventHandler(_resizeImage_MouseLeftButtonDown);
                _resizeImage.MouseLeftButtonUp -= new MouseButtonEventHandler(_resizeImage_MouseLeftButtonUp);
                _resizeImage.MouseMove -= new MouseEventHandler(_resizeImage_MouseMove);
                _resizeImage = null;
                _parentGrid = null;
            }
        }

        /// <summary>
        /// Clamps the saved size before applying it: width at least 370 and height at least 200,
        /// then a value larger than the root visual is cut to root size minus 50. With a 1000×600
        /// root, a saved 1200×150 becomes 950×200. A missing key or any exception leaves the grid's
        /// size untouched.
        /// </summary>
        private void LoadSize()
        {
            try
            {
                Size size;
                if (IsolatedStorageSettings.ApplicationSettings.TryGetValue(_settingsPrefix + "Size", out size))
                {
                    if (size.Width < 370)
                        size.Width = 370;
                    if (size.Width > Application.Current.RootVisual.RenderSize.Width)
                    {
                        Size rootSize = Application.Current.RootVisual.RenderSize;
                        size.Width = (rootSize.Width - 50);
                    }
                    if (size.Height < 200)
                        size.Height = 200;
                    if (size.Height > Application.Current.RootVisual.RenderSize.Height)
                        size.Height = Application.Current.RootVisual.RenderSize.Height - 50;
                    _parentGrid.Width = size.Width;
                    _parentGrid.Height = size.Height;
                }
            }
            catch (Exception)
            {
            }
        }
        

        private void SaveSize(Size size)
        {
            try
            {
                // Only assigns into the settings dictionary, with no Save call here; any failure
                // is swallowed.
                IsolatedStorageSettings.ApplicationSettings[_settingsPrefix + "Size"] = size;
            }
            catch (Exception)
            {
            }
        }

        private void _resizeImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (_parentGrid != null)
            {
                if (_isChanging)
                {
                    Point currentMouse = e.GetPosition(_parentGrid);
                    // New size is the mouse-down size plus the pointer's offset from the
                    // mouse-down point: starting 400 wide with the press at x=390, moving to x=450
                    // gives 460. Only the 370×200 minimum applies while dragging.
                    double width = _currentSize.Width + (currentMouse.X - _currentPoint.X);
                    double height = _currentSize.Height + (currentMouse.Y - _currentPoint.Y);
                    if (width < 370)
                        width = 370;
                    if (height < 200)
                        height = 200;
                    _parentGrid.Width = width;
                    _parentGrid.Height = height;


                }
            }
        }

        private void _resizeImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_parentGrid != null)
            {
                _resizeImage.ReleaseMouseCapture();
                _isChanging = false;
                SaveSize(new Size(_parentGrid.Width, _parentGrid.Height));
            }
        }

        private void _resizeImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_parentGrid != null)
            {
                // Capturing keeps move and up events coming to the gripper even when a fast drag
                // leaves it.
                _resizeImage.CaptureMouse();
                _currentSize = new Size(_parentGrid.ActualWidth, _parentGrid.ActualHeight);
                _currentPoint = e.GetPosition(_parentGrid);
                _isChanging = true;
            }
        }
    }
}

/*
 * Adds a drag-to-resize gripper to a ChildWindow and remembers the chosen size in isolated
 * storage, keyed by the window's type. Activate finds the template's "ContentRoot" grid, adds the
 * gripper and restores any saved size. Mouse down records the starting size and position, mouse
 * move resizes relative to them, and mouse up saves the result. Deactivate removes the gripper and
 * its handlers.
 */
namespace Prirador.SharePoint.FileUploader {
    using System;
    using System.Collections.Generic;
    using System.IO.IsolatedStorage;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    
    public class ChildWindowResizeActivator {

        private Grid contentRoot;
        private Size originalSize;
        private Point mouseClickPosition;
        private bool captureMouse;
        private Image resizeGripperImage;
        private string assemblyQualifiedTypeName = string.Empty;

        public ChildWindowResizeActivator() {
        }

        public void Activate(ChildWindow childWindows) {
            if (childWindows == null)
                throw new ArgumentNullException("childWindows");

            // The key has the form "AssemblyFullName:TypeFullName:", so every window of the same
            // type shares one stored size.
            this.assemblyQualifiedTypeName = string.Format("{1}:{0}:", childWindows.GetType().FullName, childWindows.GetType().Assembly.FullName);

            List<Grid> childs = new List<Grid>();
            VisualTreeHelpers.CollectDescendants(childWindows, ref childs, true, true);

            foreach (var child in childs) {
                // Only the first grid named "ContentRoot" is used. Without one, Activate does
                // nothing.
                if (child.Name == "ContentRoot") {
                    contentRoot = child;
                    break;
                }
            }

            if (contentRoot != null) {

                this.resizeGripperImage = new Image { 
                    Name = "resizeGripperImage", 
                    Source = new BitmapImage(new Uri("/Images/resizegripper.png", UriKind.RelativeOrAbsolute)),
                    Stretch = Stretch.None, 
                    VerticalAlignment = VerticalAlignment.Bottom, 
                    HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.SizeNWSE
                };

                this.resizeGripperImage.MouseLeftButtonDown += this.resizeGripperImage_MouseLeftButtonDown;
                this.resizeGripperImage.MouseLeftButtonUp += this.resizeGripperImage_MouseLeftButtonUp;
                this.resizeGripperImage.MouseMove += this.resizeGripperImage_MouseMove;
                // The gripper is placed in row 1 of the content grid, aligned to its bottom-right
                // corner.
                Grid.SetRow(this.resizeGripperImage, 1);

                contentRoot.Children.Add(this.resizeGripperImage);

                // This runs after the gripper is added. It applies the stored size, if there is
                // one, to the grid.
                this.InitializeSize();

            }
        }

        public void Deactivate() {

            if (contentRoot != null) {
                contentRoot.Children.Remove(this.resizeGripperImage);
                this.resizeGripperImage.MouseLeftButtonDown -= this.resizeGripperImage_MouseLeftButtonDown;
                this.resizeGripperImage.MouseLeftButtonUp -= this.resizeGripperImage_MouseLeftButtonUp;
                this.resizeGripperImage.MouseMove -= this.resizeGripperImage_MouseMove;
                this.resizeGripperImage = null;
                contentRoot = null;
            }
        }

        private void InitializeSize() {
            try {
                Size size;

                if (IsolatedStorageSettings.ApplicationSettings.TryGetValue<Size>(assemblyQualifiedTypeName + "Size", out size)) {

                    // The minimum of 370×200 is applied first, and then the size is capped at the
                    // root visual's size minus 50. For example, a stored width of 1200 in a
                    // 1000-wide host becomes 950. On a host narrower than 370, the cap wins and
                    // the width ends up below 370.
                    if (size.Width < 370) {
                        size.Width = 370;
                    }

                    if (size.Width > Application.Current.RootVisual.RenderSize.Width) {
                        size.Width = Application.Current.RootVisual.RenderSize.Width - 50;
                    }

                    if (size.Height < 200) {
                        size.Height = 200;
                    }

                    if (size.Height > Application.Current.RootVisual.RenderSize.Height) {
                        size.Height = Application.Current.RootVisual.RenderSize.Height - 50;
                    }

                    contentRoot.Width = size.Width;
                    contentRoot.Height = size.Height;
                }
            } catch (Exception) { }
        }

        private void StoreSize(Size size) {
            try {
                IsolatedStorageSettings.ApplicationSettings[assemblyQualifiedTypeName + "Size"] = size;
            } catch (Exception) { } // suppress any exception about storage
        }

        private void resizeGripperImage_MouseMove(object sender, MouseEventArgs e) {

            if (contentRoot != null && captureMouse) {
                Point movingPosition = e.GetPosition(contentRoot);

                // The new size is the starting size plus the mouse offset. For example, a start
                // width of 400 with a click at x=390 and a move to x=450 gives 460.
                double width = originalSize.Width + movingPosition.X - mouseClickPosition.X;
                double height = originalSize.Height + movingPosition.Y - mouseClickPosition.Y;

                // During a drag only the minimums apply; there is no upper limit here.
                if (width < 370) {
                    width = 370;
                }

                if (height < 200) height = 200;

                contentRoot.Width = width;
                contentRoot.Height = height;
            }
        }

        private void resizeGripperImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {

            if (contentRoot != null) {
                resizeGripperImage.ReleaseMouseCapture();
                this.captureMouse = false;
                // The size is saved on every release. Storage errors are ignored by StoreSize.
                this.StoreSize(new Size(contentRoot.Width, contentRoot.Height));
            }
        }

        private void resizeGripperImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {

            if (contentRoot != null) {
                resizeGripperImage.CaptureMouse();
                // The rendered size is used, since Width and Height are NaN when the grid has no
                // explicit size.
                this.originalSize = new Size(contentRoot.ActualWidth, contentRoot.ActualHeight);
                // The position is taken relative to contentRoot, the same reference the move
                // handler uses, so the offset stays consistent while the grid changes size.
                this.mouseClickPosition = e.GetPosition(contentRoot);
                this.captureMouse = true;
            }
        }

    }
}

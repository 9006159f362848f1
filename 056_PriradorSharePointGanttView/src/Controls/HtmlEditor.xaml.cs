/*
 * Hosts a text field that shows a plain-text version of the Html property, plus a popup HTML
 * editor opened by the tag browser button and closed by focus changes or clicks outside it.
 * IsDropDownOpen is the single switch: every open or close path sets it, and its change callback
 * opens or closes the Popup. Each time the field's size changes, the editor is matched to the
 * field's width and placed below the field, or above it when there is no room below. The editor
 * can also be resized by dragging the gripper, which uses mouse capture and the initialSize and
 * mouseOffset fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using Prirador.SharePoint.GanttView.Controls.Converters;


namespace Prirador.SharePoint.GanttView.Controls
{
  public partial class HtmlEditor : UserControl
  {
    /// <summary>
    /// Changes go through OnIsDropDownOpenPropertyChanged, so setting this from code, the button or
    /// a focus handler all show or hide the popup the same way.
    /// </summary>
    public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(HtmlEditor), new PropertyMetadata(false, new PropertyChangedCallback(OnIsDropDownOpenPropertyChanged)));

    /// <summary>
    /// Registered under the name "Html" to match the wrapper property; its callback keeps the text
    /// field and the rich editor in step.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Html", typeof(string), typeof(HtmlEditor), new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnHtmlPropertyChanged)));

    /// <summary>
    /// Drag state written in MouseLeftButtonDown and read in MouseMove while _isResizing is true.
    /// </summary>
    private Size initialSize;
    private Point mouseOffset;
    private bool _isResizing;

    public bool IsDropDownOpen
    {
      get { return (bool)this.GetValue(IsDropDownOpenProperty); }
      set { this.SetValue(IsDropDownOpenProperty, value); }
    }

    public string Html
    {
      get { return (string)this.GetValue(TextProperty); }
      set { this.SetValue(TextProperty, value); }
    }

    private static void OnHtmlPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs args)
    {
      HtmlEditor me = (HtmlEditor)d;
      // The field gets the text produced by HtmlToTextConverter and the editor gets the raw
      // markup; a null value clears both to an empty string.
      if (args.NewValue != null)
      {
        me.fieldValue.Text = HtmlToTextConverter.ConvertToText(args.NewValue);
        me.htmlEditor.Html = args.NewValue.ToString();
      }
      else
      {
        me.htmlEditor.Html = me.fieldValue.Text = string.Empty;
      }
    }

    public HtmlEditor()
    {
      this.InitializeComponent();            
      this.btnTagBrowser.Click += new RoutedEventHandler(btnTagBrowser_Click);
      this.Loaded += new RoutedEventHandler(HtmlEditor_Loaded);      
      this.SizeChanged += new SizeChangedEventHandler(HtmlEditor_SizeChanged);
      this.fieldValue.SizeChanged += new SizeChangedEventHandler(fieldValue_SizeChanged);
      this.outsidePopupCanvas.MouseLeftButtonDown += new MouseButtonEventHandler(outsidePopupCanvas_MouseLeftButtonDown);
      this.LostFocus += new RoutedEventHandler(HtmlEditor_LostFocus);
      this.fieldValue.GotFocus += new RoutedEventHandler(this.HtmlEditor_GotFocus);
      this.fieldValue.LostFocus += OnFieldValueLostFocus;
      
      // The gripper's down, move and up handlers together make up one resize drag.
      this.resizeGripper.MouseLeftButtonDown += MouseLeftButtonDown;
      this.resizeGripper.MouseLeftButtonUp += MouseLeftButtonUp;
      this.resizeGripper.MouseMove += MouseMove;
    }

    private void OnFieldValueLostFocus(object sender, RoutedEventArgs routedEventArgs)
    {
      IsDropDownOpen = false;
    }

    private void MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      this.resizeGripper.ReleaseMouseCapture();
      this._isResizing = false;
    }

    private void MouseMove(object sender, MouseEventArgs e)
    {
      if (this._isResizing)
      {
        Point p = e.GetPosition(this.editor);

        // The size grows by how far the pointer has moved since the press and is clamped at 0. For
        // example, a width of 300 pressed at X 290 and dragged to X 330 gives 340.
        this.editor.Width = Math.Max(0, this.initialSize.Width + (p.X - this.mouseOffset.X));
        this.editor.Height = Math.Max(0, this.initialSize.Height + (p.Y - this.mouseOffset.Y));
      }
    }

    private void MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // Capturing the mouse keeps move and up events coming to the gripper even when the pointer
      // leaves it, so the drag ends in MouseLeftButtonUp.
      this.resizeGripper.CaptureMouse();

      this.initialSize = new Size(this.editor.Width, this.editor.Height);
      Point p = e.GetPosition(this.editor);
      this.mouseOffset = p;
      this._isResizing = true;
    }

    void HtmlEditor_GotFocus(object sender, RoutedEventArgs e)
    {
      IsDropDownOpen = false;
    }
    
    void HtmlEditor_LostFocus(object sender, RoutedEventArgs e)
    {
      HtmlEditor he = sender as HtmlEditor;
      // LostFocus bubbles up from child elements. This handler closes the popup only when the
      // element losing focus is neither the text field nor the tag browser button.
      if (he.IsDropDownOpen && !e.OriginalSource.Equals(he.fieldValue) && !e.OriginalSource.Equals(he.btnTagBrowser))
      {
        he.IsDropDownOpen = false;
      }
    }

    private static void OnIsDropDownOpenPropertyChanged(DependencyObject d,
                    DependencyPropertyChangedEventArgs args)
    {
      HtmlEditor me = d as HtmlEditor;
      bool newValue = (bool)args.NewValue;
      bool oldValue = (bool)args.OldValue;
      if (newValue)
      {
        me.OpenDropDown();
      }
      else
      {
        me.Popup.IsOpen = false;
      }
    }

    private static void OnTextPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs args)
    {
     
    }

    void outsidePopupCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      IsDropDownOpen = false;
    }

    void fieldValue_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      this.UpdateEditorPosition();
    }

    void HtmlEditor_SizeChanged(object sender, SizeChangedEventArgs e)
    {
    }
   
    void btnTagBrowser_Click(object sender, RoutedEventArgs e)
    {
      IsDropDownOpen = !IsDropDownOpen;
    }

    /// <summary>
    /// The editor is given focus after the popup opens, so typing goes into the editor rather than
    /// the text field.
    /// </summary>
    void OpenDropDown()
    {
      this.OpenPopup();
      this.htmlEditor.Focus();
    }

    private void OpenPopup()
    {
      System.Windows.Application app = System.Windows.Application.Current;
      FrameworkElement rootElement = null;

      if (app != null)
      {
        rootElement = app.RootVisual as FrameworkElement;
      }
      // Without a FrameworkElement root visual, the popup is left closed while IsDropDownOpen may
      // still be true.
      if (rootElement == null)
      {
        return;
      }

      this.Popup.IsOpen = true;
    }

    private void UpdateEditorPosition()
    {

      System.Windows.Application app = System.Windows.Application.Current;
      if (app != null)
      {
        if (app.Host != null && app.Host.Content != null)
        {
          double rootHeight = app.Host.Content.ActualHeight;
          double rootWidth = app.Host.Content.ActualWidth;

          this.editor.Width = this.fieldValue.ActualWidth;
          double popupHeight = this.editor.ActualHeight;
          // Before the editor has been laid out its ActualHeight is 0, so its desired height from
          // an unconstrained Measure is used instead.
          if (popupHeight == 0)
          {
            this.editor.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            popupHeight = this.editor.DesiredSize.Height;
          }
          // The extra 2 leaves a small gap between the field and the editor below it.
          double inputHeight = this.fieldValue.ActualHeight + 2;

          if (this != null)
          {
            // get the position of the top-left corner of the user control 
            GeneralTransform generalTransform1 = this.fieldValue.TransformToVisual(null);
            if (generalTransform1 != null)
            {
              Point Src = new Point(0, 0);
              Point outBottomRight = new Point(1, 0);
              Point outBottomLeft = new Point(0, 1);

              Point inTopLeft = generalTransform1.Transform(Src);
              Point inBottomRight = generalTransform1.Transform(outBottomRight);
              Point inBottomLeft = generalTransform1.Transform(outBottomLeft);

              double popupX = inTopLeft.X;
              double popupY = inTopLeft.Y;

              double left = popupX;
              double top = popupY + inputHeight;

              // The editor flips above the field when it would overflow the host. For example,
              // with the field at Y 500, height 20 (so 22 here), an editor 200 high and a root 600
              // high: 522 + 200 > 600, so top becomes 300.
              if (rootHeight < top + popupHeight)
              {
                top = popupY - popupHeight;
              }

              this.Popup.HorizontalOffset = 0;
              this.Popup.VerticalOffset = 0;

              this.outsidePopupCanvas.Width = rootWidth;
              this.outsidePopupCanvas.Height = rootHeight;

              this.editor.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
              this.editor.VerticalAlignment = System.Windows.VerticalAlignment.Top;

              // Canvas positions are relative to the field's origin, so the offset is 0 across and
              // either inputHeight or -popupHeight down.
              Canvas.SetLeft(this.editor, left - popupX);
              Canvas.SetTop(this.editor, top - popupY);

              // The matrix is rebuilt from the field-to-root transform by mapping the origin and
              // the unit X and Y points. Its inverse is applied to the root-sized canvas, so the
              // field's offset and scale are cancelled out.
              Matrix translateForward = Matrix.Identity;
              translateForward.M11 = inBottomRight.X - inTopLeft.X;
              translateForward.M12 = inBottomRight.Y - inTopLeft.Y;

              translateForward.M21 = inBottomLeft.X - inTopLeft.X;
              translateForward.M22 = inBottomLeft.Y - inTopLeft.Y;

              translateForward.OffsetX = inTopLeft.X;
              translateForward.OffsetY = inTopLeft.Y;

              MatrixTransform matrixT = new MatrixTransform();

              Invert(ref translateForward);

              matrixT.Matrix = translateForward;

              this.outsidePopupCanvas.RenderTransform = matrixT;
            }
          }
        }
      }
      

    }

    /// <summary>
    /// Inverts a 2D affine matrix in place. It returns false and leaves m unchanged when the
    /// determinant is 0.
    /// </summary>
    static bool Invert(ref Matrix m)
    {
      double det = m.M11 * m.M22 - m.M12 * m.M21;
      if (det == 0) return false;

      Matrix n = m;
      m.M11 = n.M22 / det;
      m.M12 = -1 * n.M12 / det;
      m.M21 = -1 * n.M21 / det;
      m.M22 = n.M11 / det;

      // For a pure translation with OffsetX 100 and OffsetY 50 (det 1), this gives -100 and -50.
      m.OffsetX = (n.OffsetY * n.M21 - n.OffsetX * n.M22) / det;
      m.OffsetY = (n.OffsetX * n.M12 - n.OffsetY * n.M11) / det;
      return true;
    }

    private void HtmlEditor_Loaded(object sender, RoutedEventArgs e)
    {
      
    }


  }
}

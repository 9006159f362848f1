/*
 * Code-behind for a user control that shows a shortened text form of an HTML value in a field and
 * edits the full HTML in a popup. The Html property pushes each new value into both the field and
 * the inner editor. IsDropDownOpen opens or closes the popup, and it is driven by the browse
 * button, by focus changes and by clicks on the outside canvas. A gripper lets the user resize the
 * popup editor by dragging. When the field resizes, the editor is placed below or above the field
 * and the outside canvas is counter-transformed to the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
	using Matrix = System.Windows.Media.Matrix;

	public partial class HtmlEditor : UserControl
	{
		/// <summary>
		/// These hold the editor size and mouse position recorded when a gripper drag starts; the
		/// drag flag is true only between mouse down and mouse up on the gripper.
		/// </summary>
		private Size anchorSize ;
		private Point anchor ;
		private bool resizeGripperIsActive ;

		public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register( "IsDropDownOpen" , typeof(bool) , typeof(HtmlEditor) , new PropertyMetadata( false, IsDropDownOpenChanged ) ) ;
		public bool IsDropDownOpen
		{
			get { return ( bool )GetValue( IsDropDownOpenProperty ) ; }
			set { SetValue( IsDropDownOpenProperty , value ) ; }
		}
		
		/// <summary>
		/// Registered under the name Html; changes flow through OnTextPropertyChanged.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register( "Html" , typeof(string) , typeof(HtmlEditor) , new PropertyMetadata( string.Empty, OnTextPropertyChanged ) ) ;
		public string Html
		{
			get { return ( string )GetValue( TextProperty ) ; }
			set { SetValue( TextProperty , value ) ; }
		}


		private static void OnTextPropertyChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
		{
			HtmlEditor ctrl = ( HtmlEditor )d ;
			// A null value clears both the field and the inner editor.
			if( null == e.NewValue )
			{
				ctrl.htmlEditor.Html = ctrl.fieldValue.Text = string.Empty ;
				return ;
			}

			// The field gets a shortened plain-text form, while the inner editor gets the full
			// HTML string.
			ctrl.fieldValue.Text = Converters.HtmlToTextConverter.ToShortText( e.NewValue ) ;
			ctrl.htmlEditor.Html = e.NewValue.ToString() ;
		}

		public HtmlEditor()
		{
			this.InitializeComponent() ;


			btnTagBrowser.Click += new RoutedEventHandler( ButtonBrowse_HandleClickOne ) ;
			Loaded += new RoutedEventHandler( UserControl_Loaded ) ;
			this.SizeChanged +=new SizeChangedEventHandler( inputAndButtons_SizeChanged ) ;
			fieldValue.SizeChanged += new SizeChangedEventHandler( inputBox_SizeChanged ) ;
			outsidePopupCanvas.MouseLeftButtonDown += new MouseButtonEventHandler( outsideCanvas_HandleMouseLeftButtonDownOne ) ;
			LostFocus += new RoutedEventHandler( UserControl_LostFocus ) ;
			fieldValue.GotFocus += new RoutedEventHandler( FieldValue_GotFocus ) ;
			fieldValue.LostFocus += new RoutedEventHandler( FieldValue_LostFocus ) ;

			resizeGripper.MouseLeftButtonDown +=
				new MouseButtonEventHandler( resizeBox_HandleMouseLeftButtonDownOne ) ;
			resizeGripper.MouseLeftButtonUp +=
				new MouseButtonEventHandler( resizeBox_HandleMouseLeftButtonUpOne ) ;
			resizeGripper.MouseMove +=
				new MouseEventHandler( resizeBox_HandleMouseMoveOne ) ;
		}

		void FieldValue_LostFocus( object sender , RoutedEventArgs e )
		{
			this.IsDropDownOpen = false ;
		}

		void resizeBox_HandleMouseLeftButtonUpOne( object sender , MouseButtonEventArgs e )
		{
			resizeGripper.ReleaseMouseCapture() ;
			this.resizeGripperIsActive = false ;
		}

		void resizeBox_HandleMouseMoveOne( object sender , MouseEventArgs e )
		{
			if( this.resizeGripperIsActive == true )
			{
				Point mousePositionWorld = e.GetPosition( this.editor ) ;
				// Example: drag starting at 290,190 on a 300x200 editor, mouse now at 340,230,
				// gives 350x240. The size never goes below zero; dragging past the anchor shrinks
				// the editor.
				this.editor.Width = Math.Max( 0 , this.anchorSize.Width + mousePositionWorld.X - this.anchor.X ) ;
				this.editor.Height = Math.Max( 0 , this.anchorSize.Height + mousePositionWorld.Y - this.anchor.Y ) ;
			}
		}

		void resizeBox_HandleMouseLeftButtonDownOne( object sender , MouseButtonEventArgs e )
		{
			// Capturing the mouse keeps move and up events coming to the gripper even when the
			// pointer leaves it during the drag.
			resizeGripper.CaptureMouse() ;
			this.anchorSize = new Size( editor.Width , editor.Height ) ;
			this.anchor = e.GetPosition( editor ) ;
			this.resizeGripperIsActive = true ;
		}

		void FieldValue_GotFocus( object sender , RoutedEventArgs e )
		{
			IsDropDownOpen = false ;
		}


		void UserControl_LostFocus( object sender , RoutedEventArgs e )
		{
			HtmlEditor ctrl = sender as HtmlEditor ;
			// Closes the popup on lost focus unless the event came from the text field or the
			// browse button, which set the popup state themselves.
			if( ctrl.IsDropDownOpen &&
				false == e.OriginalSource.Equals( ctrl.fieldValue ) &&
				false == e.OriginalSource.Equals( ctrl.btnTagBrowser ) )
			{
				ctrl.IsDropDownOpen = false ;
			}
		}

		private static void IsDropDownOpenChanged( DependencyObject d , DependencyPropertyChangedEventArgs e )
		{
			HtmlEditor ctrl = d as HtmlEditor ;

			bool NewValue = ( bool )e.NewValue ;
			bool OldValue = ( bool )e.OldValue ;

			if( NewValue == true )
			{
				ctrl.OpenDropDownMenu() ;
			}
			else
			{
				ctrl.Popup.IsOpen = false ;
			}
		}

		#region "Custom events"
		private static void DropDownOpenedChanged( DependencyObject d , DependencyPropertyChangedEventArgs e )
		{
		}

		void outsideCanvas_HandleMouseLeftButtonDownOne( object sender , MouseButtonEventArgs e )
		{
			IsDropDownOpen = false ;

		}

		void inputBox_SizeChanged( object sender , SizeChangedEventArgs e )
		{
			UpdatePopupPosition() ;
		}

		private void inputAndButtons_SizeChanged( object sender , SizeChangedEventArgs e )
		{
		}

		void ButtonBrowse_HandleClickOne( object sender , RoutedEventArgs e )
		{
			IsDropDownOpen = !IsDropDownOpen ;
		}

		#endregion

		private void OpenDropDownMenu()
		{
			PrepareForDropDown() ;
			htmlEditor.Focus() ;
		}

		private void PrepareForDropDown()
		{
			// The popup opens only when the application's root visual is a FrameworkElement.
			if( null != ( Application.Current != null ? Application.Current.RootVisual as FrameworkElement : null ) )
			{
				Popup.IsOpen = true ;

			}


		}
		private void UpdatePopupPosition()
		{
			if( Application.Current != null && Application.Current.Host != null && Application.Current.Host.Content != null )
			{
				double hostHeight = Application.Current.Host.Content.ActualHeight ;
				double hostWidth = Application.Current.Host.Content.ActualWidth ;

				editor.Width = fieldValue.ActualWidth ;
				double popupHeight = editor.ActualHeight ;
				// Before the editor's first layout its actual height is zero, so the desired
				// height from an unconstrained measure is used instead.
				if( popupHeight == 0 )
				{
					editor.Measure( new Size( double.PositiveInfinity , double.PositiveInfinity ) ) ;
					popupHeight = editor.DesiredSize.Height ;
				}

				double sizeBoxMargin = 2 ;
				// This is the height of the field plus a 2-unit gap, which is how far below the
				// field's top the editor is placed.
				double sizeBoxHeight = fieldValue.ActualHeight + sizeBoxMargin ;


				if( null != this )
				{
					GeneralTransform transform = fieldValue.TransformToVisual( null ) ;
					if( transform != null )
					{
						Point content = new Point( 0 , 0 ) ;
						Point right = new Point( 1 , 0 ) ;
						Point down = new Point( 0 , 1 ) ;

						Point transformBase = transform.Transform( content ) ;
						Point transformRight = transform.Transform( right ) ;
						Point transformDown = transform.Transform( down ) ;

						double popX = transformBase.X ;
						double popY = transformBase.Y ;

						double destX = popX ;
						double destY = popY + sizeBoxHeight ;

						// Example: a field top at 500 with height 20 gives destY 522; with a
						// 150-high editor and a 600-high host, 672 overflows, so destY becomes 350
						// and the editor sits above the field.
						if( hostHeight < destY + popupHeight )
						{
							destY = popY - popupHeight ;
						}

						this.Popup.HorizontalOffset = 0 ;
						this.Popup.VerticalOffset = 0 ;

						outsidePopupCanvas.Width = hostWidth ;
						outsidePopupCanvas.Height = hostHeight ;


						editor.HorizontalAlignment = HorizontalAlignment.Left ;
						editor.VerticalAlignment = VerticalAlignment.Top ;
						// Offsets are relative to the field's origin, so in the example above the
						// editor's top is 350 - 500 = -150.
						Canvas.SetLeft( editor , destX - popX ) ;
						Canvas.SetTop( editor , destY - popY ) ;



						// Rebuilds the field's affine transform from the images of the origin and
						// the two unit vectors, then inverts it so the host-sized outside canvas
						// maps back onto host coordinates.
						Matrix myMatrix = Matrix.Identity ;
						myMatrix.M11 = transformRight.X - transformBase.X ;
						myMatrix.M12 = transformRight.Y - transformBase.Y ;

						myMatrix.M21 = transformDown.X - transformBase.X ;
						myMatrix.M22 = transformDown.Y - transformBase.Y ;

						myMatrix.OffsetX = transformBase.X ;
						myMatrix.OffsetY = transformBase.Y ;


						MatrixTransform transformMatrix = new MatrixTransform() ;
						Invert( ref myMatrix ) ;

						transformMatrix.Matrix = myMatrix ;
						this.outsidePopupCanvas.RenderTransform = transformMatrix ;
					}
				}
			}
		}

		/// <summary>
		/// Inverts a 2D affine matrix in place; with a zero determinant the matrix is left
		/// unchanged and the method returns false. Example: scale 2 with offset 10,20 has det 4,
		/// which gives M11 and M22 of 0.5 and offsets -5,-10, since x' = 2x + 10 inverts to x =
		/// 0.5x' - 5.
		/// </summary>
		private static bool Invert( ref Matrix m )
		{
			double det = ( m.M11 * m.M22 ) - ( m.M12 * m.M21 ) ;
			if( det == default( double )
				)
			{
				return false ;
			}
			Matrix mCopy = m ;
			m.M11 = mCopy.M22 / det ;
			m.M12 = ( ( ( -1.0 ) * mCopy.M12 ) / det ) ;
			m.M21 = ( ( ( -1.0 ) * mCopy.M21 ) / det ) ;
			m.M22 = mCopy.M11 / det ;
			m.OffsetX = ( ( mCopy.OffsetY * mCopy.M21 ) - ( mCopy.OffsetX * mCopy.M22 ) ) / det ;
			m.OffsetY = ( ( mCopy.OffsetX * mCopy.M12 ) - ( mCopy.OffsetY * mCopy.M11 ) ) / det ;
			return true ;
		}

		void UserControl_Loaded( object sender , RoutedEventArgs e )
		{


		}

	}
}

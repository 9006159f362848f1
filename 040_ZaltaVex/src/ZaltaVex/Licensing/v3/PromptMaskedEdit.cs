/*
 * A text-entry control that wraps an inner TextBox and enforces a character mask. Each mask
 * character becomes either a literal slot or an edit slot with a validator, and typing, deleting,
 * pasting and assigning Text all go through Insert, Replace and Remove, which shift typed
 * characters across edit slots while skipping literals. The outer control paints its background
 * into a cached bitmap, drawing either a prompt or the unfilled rest of the display mask after the
 * typed text. It then gives the inner box a pattern brush of that bitmap through WM_CTLCOLOREDIT.
 * Every edit path loads the shared _output buffer from the current text, edits it and writes it
 * back, and each one indexes _parsedMask, so Mask must be set first.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Design;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Security.Permissions;
namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Hosts an EditTextBox docked to fill it. The outer control owns painting, height and mask
	/// state; the inner box owns text, selection, keyboard and clipboard handling.
	/// </summary>
	[Serializable]
	class PromptMaskedEdit : Control
	{
		private const int WM_SETFOCUS = 0x0007;
		/// <summary>
		/// The child edit sends this to its parent before it paints; the brush returned becomes the
		/// edit's background.
		/// </summary>
		private const int WM_CTLCOLOREDIT = 0x0133;

		/// <summary>
		/// Client-sized copy of the painted background. OnResize drops it and the next
		/// OnPaintBackground recreates it.
		/// </summary>
		private Bitmap _back;
		/// <summary>
		/// GDI pattern brush rebuilt from _back at the end of every background paint and handed to
		/// the inner edit in WndProc.
		/// </summary>
		private IntPtr _backBrush;
		/// <summary>
		/// Scratch buffer shared by every edit path. It is created on the first successful Mask
		/// assignment, so it stays null while no mask has ever been set.
		/// </summary>
		private StringBuilder _output;
		private EditTextBox _textBox;
		private Color _backFadeColor;
		private string _prompt;
		private Font _promptFont;
		private Color _promptColor;
		private string _mask;
		/// <summary>
		/// One character per mask position: literals appear as themselves and edit slots as the
		/// prompt character in force at that point. It is painted after the typed text.
		/// </summary>
		private string _displayMask;
		/// <summary>
		/// One entry per mask position, or null when no mask is set; its length is the maximum text
		/// length.
		/// </summary>
		private MaskPosition[] _parsedMask;
		private Color _maskColor;
		private bool _hideMaskOnleave;
		private bool _allowSpace;
		/// <summary>
		/// Prompt character for edit slots, unless a '&amp;' in the mask overrides it from that
		/// point on.
		/// </summary>
		private char _defaultPromptChar = 'X';
		private bool _beepOnError = true;

		public PromptMaskedEdit () : base()
		{
			_textBox = new EditTextBox(this);
			_textBox.Dock = DockStyle.Fill;
			// Height is pinned to the inner box's preferred height here and again in
			// SetBoundsCore, so only width is freely sizable.
			this.Height = _textBox.PreferredHeight;
			AttachTextBoxEvents();
			this.Controls.Add(_textBox);
			this.SetStyle(ControlStyles.AllPaintingInWmPaint | 
				ControlStyles.ResizeRedraw | 
				ControlStyles.SupportsTransparentBackColor, true);
			this.BackColor = SystemColors.Window;
		}

		protected override void Dispose (bool disposing)
		{
			// Releases the cached background bitmap and the GDI brush made in OnPaintBackground
			// after base disposal.
			base.Dispose (disposing);

			if (_back != null)
				_back.Dispose();
			SafeNativeMethods.DeleteObject(_backBrush);
		}
		#region Property - BackColor
		public override Color BackColor
		{
			get {return base.BackColor;}
			set
			{
				// Empty maps to the Window colour so the value always agrees with
				// ShouldSerializeBackColor and ResetBackColor.
				if (value == Color.Empty)
					value = SystemColors.Window;
				base.BackColor = value;
			}
		}

		private void ResetBackColor()
		{
			this.BackColor = SystemColors.Window;
			// Setting the inner box's colour to Empty lets it fall back to its own default rather
			// than keep an explicit colour.
			_textBox.BackColor = Color.Empty;
		}

		private bool ShouldSerializeBackColor()
		{
			return this.BackColor != SystemColors.Window;
		}
		#endregion

		#region Property - ForeColor
		public override Color ForeColor
		{
			get {return base.ForeColor;}
			set
			{
				if (value == Color.Empty)
					value = SystemColors.ControlText;
				// The inner box draws the text, so the colour is copied to it as well as stored on
				// the outer control.
				base.ForeColor = _textBox.ForeColor = value;
			}
		}

		private void ResetForeColor()
		{
			this.ForeColor = SystemColors.ControlText;
			_textBox.ForeColor = Color.Empty;
		}

		private bool ShouldSerializeForeColor()
		{
			return this.ForeColor != SystemColors.ControlText;
		}
		#endregion

		#region Property - BackFadeColor
		[NotifyParentProperty(true)]
		[Description("The BackFadeColor value.")]
		[Category("Appearance")]
		public Color BackFadeColor
		{
			get { return _backFadeColor; }
			set
			{
				_backFadeColor = value;
				InvalidateControl();
			}
		}

		private bool ShouldSerializeBackFadeColor()
		{
			return _backFadeColor != Color.Empty;
		}

		private void ResetBackFadeColor()
		{
			_backFadeColor = Color.Empty;
			InvalidateControl();
		}
		#endregion

		#region Property - BorderStyle
		[NotifyParentProperty(true)]
		[Description("The BorderStyle value.")]
		[Category("Appearance")]
		public BorderStyle BorderStyle
		{
			get { return _textBox.BorderStyle; }
			set 
			{ 
				// The border lives only on the inner box; the outer control draws none and reads
				// this value when offsetting painted prompt and mask text.
				_textBox.BorderStyle = value;
				InvalidateControl();
			}
		}

		private bool ShouldSerializeBorderStyle()
		{
			return _textBox.BorderStyle != BorderStyle.Fixed3D;
		}

		private void ResetBorderStyle()
		{
			_textBox.BorderStyle = BorderStyle.Fixed3D;
			InvalidateControl();
		}
		#endregion

		#region Property - CreateParams
		protected override CreateParams CreateParams
		{
			[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.UnmanagedCode)]
			get
			{
				CreateParams cp = base.CreateParams;
				cp.ClassName = null;
				return cp;
			}
		}
		#endregion

		#region Property - Font
		public override Font Font
		{
			get { return base.Font; }
			set
			{
				base.Font = value;
				_textBox.Font = value;
			}
		}
		#endregion

		#region Property - Text
		public override string Text
		{
			// Returns the inner box's text, which includes literal characters already placed by
			// the mask.
			get { return _textBox.Text; }
			set
			{
				if (value == null)
					value = "";
				if (_mask == null || _mask.Length == 0)
					_textBox.Text = value;
				else
				{
					// With a mask, the value is validated from position 0 and an
					// ArgumentOutOfRangeException is thrown if it cannot fit. Otherwise SetText
					// rewrites it so literals sit in their slots. For mask "##-##" and value
					// "1234", position 2 rejects '3', so SetText places '-' there and gives
					// "12-34". A value already holding the literal, "12-34", is accepted as is.
					_output.Length = 0;
					_output.Append(value);
					int badPosition;
					if (value == null)
						value = "";
					if (!IsValidString(_output, value, 0, out badPosition))
						throw new ArgumentOutOfRangeException("Text", value, null);
					SetText(_output, value, 0);
					_textBox.Text = _output.ToString();
					// The caret goes to the end and the custom undo snapshot is dropped, so an
					// undo cannot restore text from before the assignment.
					_textBox.SelectionLength = 0;
					_textBox.SelectionStart = _textBox.Text.Length;
					InvalidateControl();
					_textBox.ClearUndoList();
				}
			}
		}
		#endregion

		#region Property - Prompt
		[Category("Appearance")]
		public string Prompt
		{
			get { return _prompt; }
			set
			{
				_prompt = value;
				InvalidateControl();
			}
		}
		#endregion

		#region Property - PromptFont
		[Category("Appearance")]
		public Font PromptFont
		{
			get
			{
				// Fallback order: the explicit font, then the parent's font, then the site's
				// ambient font, then this control's own font.
				Font promptFont = _promptFont;
				if (promptFont != null)
					return promptFont;

				Control parent = Parent;
				Font inheritedFont = parent != null ? parent.Font : null;
				if (inheritedFont != null)
					return inheritedFont;

				if (Site != null)
				{
					AmbientProperties props = Site.GetService(typeof(AmbientProperties)) as AmbientProperties;
					if (props != null && props.Font != null)
					{
						return props.Font;
					}
				}

				return this.Font;
			}
			set
			{
				_promptFont = value;
				InvalidateControl();
			}
		}

		private void ResetPromptFont()
		{
			_promptFont = null;
			InvalidateControl();
		}

		private bool ShouldSerializePromptFont()
		{
			return _promptFont != null;
		}
		#endregion

		#region Property - PromptColor
		[Category("Appearance")]
		[Description("The PromptColor value.")]
		public Color PromptColor
		{
			get { return _promptColor; }
			set
			{
				_promptColor = value;
				InvalidateControl();
			}
		}


		private bool ShouldSerializePromptColor()
		{
			return _promptColor != Color.Empty;
		}

		private void ResetPromptColor()
		{
			_promptColor = Color.Empty;
			InvalidateControl();
		}
		#endregion

		#region Property - Mask
		[Category("Appearance")]
		public string Mask
		{
			get { return _mask; }
			set
			{
				// A blank or whitespace-only mask counts as no mask; then _parsedMask,
				// _displayMask and _mask are all cleared.
				if (value != null && value.Trim().Length == 0)
					value = null;
				_mask = value;
				if (value != null && ParseMask(value))
				{
					// The buffer is allocated once, with the capacity of the first parsed mask;
					// later masks reuse it.
					if (_output == null)
						_output = new StringBuilder(_parsedMask.Length);
				}
				else
				{
					_parsedMask = null;
					_displayMask = null;
					_mask = null;
				}
				InvalidateControl();
			}
		}
		#endregion

		#region Property - MaskLength
		[Browsable(false)]
		public int MaskLength
		{
			get
			{
				// With no mask the length is reported as int.MaxValue, meaning there is no limit.
				if (_parsedMask == null)
					return int.MaxValue;
				return _parsedMask.Length;
			}
		}
		#endregion

		#region Property - DefaultPromptCharacter
		[NotifyParentProperty(true)]
		[Description("The character to display to indicate a value is needed.")]
		[DefaultValue('X')]
		[Category("Appearance")]
		public char DefaultPromptCharacter
		{
			get { return _defaultPromptChar; }
			set
			{
				_defaultPromptChar = value;
				// Reparsing rebuilds _displayMask so unfilled slots show the new character; slots
				// after a '&' in the mask keep the character it set.
				if (_mask != null)
					ParseMask(_mask);
				InvalidateControl();
			}
		}
		#endregion

		#region Property - MaskColor
		[Description("The MaskColor value.")]
		[Category("Appearance")]
		public Color MaskColor
		{
			get { return _maskColor; }
			set
			{
				_maskColor = value;
				InvalidateControl();
			}
		}

		private bool ShouldSerializeMaskColor()
		{
			return _maskColor != Color.Empty;
		}

		private void ResetMaskColor()
		{
			_maskColor = Color.Empty;
			InvalidateControl();
		}
		#endregion

		#region Property - HideMaskOnLeave
		[Category("Behavior")]
		[DefaultValue(false)]
		public bool HideMaskOnLeave
		{
			get { return _hideMaskOnleave; }
			set
			{
				_hideMaskOnleave = value;
				InvalidateControl();
			}
		}
		#endregion

		#region Property - SelectionStart
		[Browsable(false)]
		public int SelectionStart
		{
			get { return _textBox.SelectionStart; }
			set { _textBox.SelectionStart = value; }
		}

		private bool ShouldSerializeSelectionStart()
		{
			return false;
		}
		#endregion

		#region Property - SelectionLength
		[Browsable(false)]
		public int SelectionLength
		{
			get { return _textBox.SelectionLength; }
			set { _textBox.SelectionLength = value; }
		}

		private bool ShouldSerializeSelectionLength()
		{
			return false;
		}
		#endregion

		#region Property - SelectedText
		[Browsable(false)]
		public string SelectedText
		{
			get { return _textBox.SelectedText; }
			set
			{
				// With a mask, the text is trimmed and validated through PasteInternal instead of
				// being inserted raw. Both the TextBox's own undo and the custom undo snapshot are
				// cleared afterwards.
				if (_mask == null || _mask.Length == 0)
					_textBox.SelectedText = value;
				else
					_textBox.PasteInternal(value);
				_textBox.ClearUndo();
				_textBox.ClearUndoList();
			}
		}

		private bool ShouldSerializeSelectedText()
		{
			return false;
		}
		#endregion

		#region Property - ReadOnly
		[Category("Behavior")]
		[DefaultValue(false)]
		public bool ReadOnly
		{
			get { return _textBox.ReadOnly; }
			set
			{
				_textBox.ReadOnly = value;
				InvalidateControl();
			}
		}
		#endregion

		#region Property - AllowSpace
		[Description("Indicates if space characters are always accepted as valid characters.")]
		[DefaultValue(false)]
		[Category("Behavior")]
		public bool AllowSpace
		{
			// IsValidChar accepts a space in any edit slot before that slot's validator runs;
			// literal slots still need their own character.
			get { return _allowSpace; }
			set { _allowSpace = value; }
		}
		#endregion

		#region Property - BeepOnError
		[Description("Indicates if an audible alert should be played when an invalid operation is attempted.")]
		[DefaultValue(true)]
		[Category("Behavior")]
		public bool BeepOnError
		{
			get { return _beepOnError; }
			set { _beepOnError = value; }
		}
		#endregion

		#region Property - PasswordChar
		[Category("Behavior")]
		public char PasswordChar 
		{
			get { return _textBox.PasswordChar; }
			set
			{
				_textBox.PasswordChar = value;
				InvalidateControl();
			}
		}

		private void ResetPasswordChar()
		{
			_textBox.PasswordChar = '\0';
			InvalidateControl();
		}

		private bool ShouldSerializePasswordChar()
		{
			return _textBox.PasswordChar != '\0';
		}
		#endregion

		#region Property - UseSystemPasswordChar
		[Category("Behavior")]
		[DefaultValue(false)]
		public bool UseSystemPasswordChar
		{
			get { return _textBox.UseSystemPasswordChar; }
			set
			{
				_textBox.UseSystemPasswordChar = value;
			}
		}
		#endregion

		#region Property - CharacterCasing
		[DefaultValue(CharacterCasing.Normal)]
		[Category("Behavior")]
		public CharacterCasing CharacterCasing
		{
			get { return _textBox.CharacterCasing; }
			set { _textBox.CharacterCasing = value; }
		}
		#endregion

		#region Method - WndProc
		[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.UnmanagedCode)]
		protected override void WndProc(ref Message m)
		{
			switch (m.Msg)
			{
				// Once a background has been painted, the edit's device context (WParam) gets the
				// bitmap brush and background mode 1, GDI's transparent mode, so the painted
				// prompt or mask shows behind the text. Before the first paint the default
				// handling runs.
				case WM_CTLCOLOREDIT:
					if (_backBrush != IntPtr.Zero)
					{
						SafeNativeMethods.SelectObject(m.WParam, _backBrush);
						SafeNativeMethods.SetBkMode(m.WParam, 1);
						m.Result =_backBrush;
						return;
					}
					break;
				// Focus given to the outer window is passed straight to the inner box, which does
				// the typing.
				case WM_SETFOCUS:
					_textBox.Focus();
					m.Result = (IntPtr)1;
					return;

			}
			base.WndProc(ref m);
		}
		#endregion

		#region Method - OnResize
		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			// The cached bitmap and brush no longer match the size, so both are discarded and the
			// next background paint rebuilds them.
			if (_back != null)
				_back.Dispose();
			SafeNativeMethods.DeleteObject(_backBrush);
			_backBrush = IntPtr.Zero;
			_back = null;
		}
		#endregion

		#region Method - OnGetFocus
		protected override void OnGotFocus(EventArgs e)
		{
			// Base handling is not called; focus is just forwarded to the inner box.
			_textBox.Focus();
		}
		#endregion

		#region Method - SetBoundsCode
		protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
		{
			// Any requested height is replaced by the inner box's preferred height, so a height of
			// 50 set in the designer is ignored.
			height = _textBox.PreferredHeight;
			base.SetBoundsCore (x, y, width, height, specified);
		}
		#endregion
		
		#region Method - ToString
		public override string ToString()
		{
			return _textBox.ToString();
		}
		#endregion

		#region Method - OnPaintBackground
		/// <summary>
		/// Draws the whole background into _back, including fade, prompt or mask hint. It then
		/// rebuilds _backBrush from the result and copies the bitmap to the screen. The inner edit
		/// uses that brush behind its text.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			if (Width <= 0 || Height <= 0)
				return;
			
			if (_back == null)
				_back = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
			// Only FixedSingle gives an offset of 1; with other styles the prompt is drawn one
			// pixel left of and one below the origin.
			int borders = 0;
			if (_textBox.BorderStyle == BorderStyle.Fixed3D)
			{
				borders = 0;
			}
			else if (_textBox.BorderStyle == BorderStyle.FixedSingle)
			{
				borders = 1;
			}
			string text = _textBox.Text;
			using (Graphics backGraphics = Graphics.FromImage(_back))
			{
				StringFormat format = new StringFormat(StringFormat.GenericTypographic);
				format.Trimming = StringTrimming.None;
				format.FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
				PaintEventArgs newArgs = new PaintEventArgs(backGraphics, ClientRectangle);
				// Base painting is redirected into the bitmap so BackColor, including any
				// transparent back colour, ends up in the cached image.
				base.OnPaintBackground(newArgs);
				// Transparent or Empty turns the fade off; otherwise a vertical gradient between
				// transparent and BackFadeColor covers the client area.
				if (BackFadeColor != Color.Transparent && BackFadeColor != Color.Empty)
				{
					using (System.Drawing.Drawing2D.LinearGradientBrush fadeBrush = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, Color.Transparent, BackFadeColor, -90f, true))
						backGraphics.FillRectangle(fadeBrush, ClientRectangle);
				}
					
				// The prompt shows only when the text is empty and the inner box lacks focus. Its
				// default colour is ForeColor at alpha 128.
				if (_prompt != null && _prompt.Length > 0 && text.Length == 0 && !_textBox.Focused)
				{
					Color promptColor = _promptColor;
					if (promptColor == Color.Empty)
						promptColor = Color.FromArgb(128, ForeColor);
					using (Brush fg = new SolidBrush(promptColor))
						backGraphics.DrawString(_prompt, PromptFont, fg, borders-1, borders+1);
				}
				else if (_mask != null && PasswordChar == '\0' && 
					(_textBox.Focused || !_hideMaskOnleave) && text.Length < _mask.Length)
				{
					
					// A GDI font handle is needed for TextOut; it is selected into the DC below
					// and deleted once the mask text is drawn.
					IntPtr font = this.Font.ToHfont();
					IntPtr dc = backGraphics.GetHdc();
					if (font != new IntPtr(-1) && dc != new IntPtr(-1))
					{
						int xOffset = 1;
						int yOffset = 1;
						// These offsets line the GDI mask text up with the edit's own text inside
						// each border style: none 0, Fixed3D 1, FixedSingle 2.
						switch (BorderStyle)
						{
							case BorderStyle.None:
								xOffset = yOffset = 0;
								break;
							case BorderStyle.FixedSingle:
								yOffset ++;
								xOffset ++;
								break;
						}
						// Fills the DC's whole client rectangle with a pattern brush made from an
						// HBITMAP snapshot of _back, so the GDI surface starts with everything
						// drawn so far.
						IntPtr maskBitmap = _back.GetHbitmap();
						IntPtr maskBrush = SafeNativeMethods.CreatePatternBrush(maskBitmap);
						if (maskBrush != new IntPtr(-1))
						{
							// These 16 bytes form a Win32 RECT with left and top left at zero,
							// right at offset 8 set to Width, and bottom at offset 12 set to
							// Height.
							byte[] bytes = new byte[16];
							Array.Copy(BitConverter.GetBytes(this.Width), 0, bytes, 8, 4);
							Array.Copy(BitConverter.GetBytes(this.Height), 0, bytes, 12, 4);
							SafeNativeMethods.FillRect(dc, bytes, maskBrush);
							SafeNativeMethods.DeleteObject(maskBrush);
						}
						SafeNativeMethods.DeleteObject(maskBitmap);
						Color textColor = _maskColor;
						if (textColor == Color.Empty)
						{
							Color backColor = this.BackColor;
							Color foreColor = this.ForeColor;
							// With no MaskColor, the hint colour is four parts back colour to one
							// part fore colour. White on black gives (4*255+0)/5 = 204 per
							// channel, a light grey.
							textColor = Color.FromArgb((backColor.R + backColor.R + backColor.R + backColor.R + foreColor.R)/5,
								(backColor.G + backColor.G + backColor.G + backColor.G + foreColor.G)/5,
								(backColor.B + backColor.B + backColor.B + backColor.B + foreColor.B)/5);
						}
						// Packs the colour as a GDI COLORREF, with blue in the high byte and red
						// in the low byte.
						SafeNativeMethods.SetTextColor(dc, textColor.B << 16 | textColor.G << 8 | textColor.R);
						IntPtr oldFont = SafeNativeMethods.SelectObject(dc, font);
						SafeNativeMethods.SetBkMode(dc, 1);
						byte [] extent = new byte[8];
						// The first four bytes of the returned SIZE are the pixel width of the
						// typed text. The rest of the display mask is drawn from there, so for
						// "12" in "XX-XX" only "-XX" appears, to the right of "12".
						SafeNativeMethods.GetTextExtentPoint32(dc, text, text.Length, extent);
						int textLength = BitConverter.ToInt32(extent, 0);
						SafeNativeMethods.TextOut(dc, textLength + xOffset, yOffset, //Let the mask show through
							_displayMask.Substring(text.Length), _displayMask.Length - text.Length);
						SafeNativeMethods.SelectObject(dc, oldFont);
						SafeNativeMethods.DeleteObject(font);
						backGraphics.ReleaseHdc(dc);
					}
				}
			}
			if (_backBrush != IntPtr.Zero)
			{
				SafeNativeMethods.DeleteObject(_backBrush);
			}
			// The brush the inner edit uses in WM_CTLCOLOREDIT is rebuilt from the finished
			// bitmap; the temporary HBITMAP from GetHbitmap is released right after.
			IntPtr backBitmap = _back.GetHbitmap();
			_backBrush = SafeNativeMethods.CreatePatternBrush(backBitmap);
			SafeNativeMethods.DeleteObject(backBitmap);
			pevent.Graphics.DrawImage(_back, 0, 0);
		}
		#endregion

		#region Method - Insert
		/// <summary>
		/// Inserts text at position, shifting any typed characters after it to the right across
		/// edit slots. The first loop checks that every shifted character is valid in its new slot
		/// before anything changes, and fails if edit slots run out. The second loop copies right
		/// to left so no character is overwritten before it is read. For mask "###" and output
		/// "12", inserting "9" at 0 moves '2' to 2, then '1' to 1, then writes "912".
		/// </summary>
		private bool Insert(StringBuilder output, string text, int position, out int lastPosition)
		{
			if (text == null) throw new ArgumentNullException("text");
			lastPosition = position;
			//Simple checks
			if (position < 0 || position >= _parsedMask.Length) return false;
			if (text.Length == 0) return true;
			if (!IsValidString(output, text, position, out lastPosition)) return false;
			int writePosition = FindEditPosition(output, position, true);
			// Inserting will always be a move operation, so use this flag
			bool move = FindEditPosition(output, writePosition, lastPosition, true, FindType.Assigned) != -1;
			// Test to see if the move can happen
			int finalChar = FindEditPosition(output, 0, output.Length, false, FindType.Assigned);
			// The inserted text already reaches the last mask slot, so there is nowhere to shift
			// existing characters; lastPosition is set to the mask length.
			if (move && lastPosition == _parsedMask.Length - 1)
			{
				lastPosition = _parsedMask.Length;
				return false;
			}
			int readPosition = FindEditPosition(output, lastPosition + 1, true);
			if (move)
			{
				//Test if the move will remove the char at position
				while (true)
				{
					if (readPosition == -1)
					{
						lastPosition = _parsedMask.Length;
						return false;
					}
					if (output.Length > writePosition)
					{
						char c = output[writePosition];
						if (!IsValidChar(ref c, readPosition))
						{
							lastPosition = readPosition;
							return false;
						}
					}
					if (writePosition == finalChar) break;
					writePosition = FindEditPosition(output, writePosition + 1, true);
					readPosition = FindEditPosition(output, readPosition + 1, true);
				}
			}
			// Move the chars if it's possible
			if (move)
			{
				for (; writePosition >= position; writePosition = FindEditPosition(output, 0, writePosition - 1, false, FindType.Edit))
				{
					if (!_parsedMask[writePosition].IsLiteral && (output.Length > writePosition))
						SetChar(output, output[writePosition], readPosition);
					readPosition = FindEditPosition(output, 0, readPosition - 1, false, FindType.Edit);
				}
			}
			// SetText fills any literal slots the new text crosses, so it runs after the shift has
			// made room.
			SetText(output, text, position);
			return true;
		}
		#endregion

		#region Method - Replace
		/// <summary>
		/// Replaces the inclusive range start..end with text. An end of -1 is overwrite mode:
		/// validate and write with no shifting. A shorter replacement removes the leftover slots
		/// and pulls later characters left. A longer one pushes later characters right. For mask
		/// "#####" and output "12345", replacing 1..2 with "9" removes slot 2, which gives "1245",
		/// then writes '9' at 1, which gives "1945".
		/// </summary>
		private bool Replace(StringBuilder output, string text, int start, int end, out int lastPosition)
		{
			if (output == null) throw new ArgumentNullException("output");
			if (text == null) throw new ArgumentNullException("text");
			
			if (end == -1)
			{
				if (!IsValidString(output, text, start, out lastPosition))
					return false;
				SetText(output, text, start);
				return true;
			}
			lastPosition = start;
				//Simple checks
			if (end > _parsedMask.Length)
			{
				lastPosition = end;
				return false;
			}
			//If it's a no-op then return false
			if (start < 0 || start > end) return false;
			// Empty replacement text is a pure removal of the range.
			if (text.Length == 0) return Remove(output, start, end, out lastPosition, false);
			if (!IsValidString(output, text, start, out lastPosition)) return false;
			// If the text is longer than the replacement chars, then
			// the next positions must be blanked out
			if (lastPosition < end)
			{
				int lastRemovalPosition;
				if (!Remove(output, lastPosition + 1, end, out lastRemovalPosition, false))
				{
					lastPosition = lastRemovalPosition;
					return false;
				}
			}
			// If the string is shorter than the chars to replace, the it
			// needs to move chars to the right to compensate
			else if (lastPosition > end)
			{
				// The text runs past end, so characters after end move right by the excess. They
				// are all validated in their target slots before the right-to-left copy begins.
				int finalChar = FindEditPosition(output, 0, output.Length, false, FindType.Assigned);
				// Make sure they've supplied valid text for all of them
				int readPosition = lastPosition + 1;
				int writePosition = end + 1;
				while (finalChar > -1 && output.Length > writePosition)
				{
					writePosition = FindEditPosition(output, writePosition, true);
					readPosition = FindEditPosition(output, readPosition, true);
					if (readPosition == -1) break;
					char c = output[writePosition];
					if (!IsValidChar(ref c, readPosition))
					{
						lastPosition = readPosition;
						return false;
					}
					if (writePosition == finalChar) break;
					writePosition++;
					readPosition++;
				}
				while (finalChar > -1 && lastPosition < readPosition)
				{
					if (output.Length > writePosition)
						SetChar(output, output[writePosition], readPosition);
					writePosition = FindEditPosition(output, 0, writePosition - 1, false, FindType.Edit);
					readPosition = FindEditPosition(output, 0, readPosition - 1, false, FindType.Edit);
				}
			}
			SetText(output, text, start);
			return true;
		}
		#endregion

		#region Method - Remove
		/// <summary>
		/// Removes the inclusive range start..end, with lastPosition telling the caller where the
		/// caret should go. If the range starts at or after the last typed character, the text is
		/// truncated and the tail rewritten. Otherwise characters after end shift left into the
		/// range, validated first. testOnly returns after validation without changing output. For
		/// "12345" on mask "#####", removing 2..2 copies '4' to 2 and '5' to 3, then truncates to
		/// "1245".
		/// </summary>
		private bool Remove(StringBuilder output, int start, int end, out int lastPosition, bool testOnly)
		{
			if (output == null) throw new ArgumentNullException("output");
			lastPosition = start;
			//Simple checks
			if (end > _parsedMask.Length)
			{
				lastPosition = end;
				return false;
			}
			//If it's a no-op then return false
			if (start < 0 || start > end) return false;

			// lastEnteredChar is the index of the rightmost edit slot that holds a character, or
			// -1 if none does.
			int lastEnteredChar = FindEditPosition(output, 0, output.Length, false, FindType.Assigned);
			// Does the char to remove lay outside the already
			// assigned chars?

			int writePosition = FindEditPosition(output, start, end, true, FindType.Edit);
			if (writePosition == -1 || writePosition >= lastEnteredChar)
			{
				// The range is beyond anything typed, or holds only literals. The tail from start
				// is cut and rewritten through SetText so any kept literals land back in their
				// slots.
				if (output.Length > start)
				{
					output.Remove(start, Math.Min(end, output.Length - start));
					SetText(output, output.ToString(start, output.Length - start), start);
					lastPosition = FindEditPosition(output, end, true);
				}
				return true;
			}
			// Is there it's just cutting from the end?
			if (end <= lastEnteredChar)
			{
				int lastOutputPosition = FindEditPosition(output, end + 1, true);
				int lastReadPosition = lastOutputPosition;
				start = writePosition;
				int readPosition = lastOutputPosition;
				// Make sure they've supplied valid text for all of them
				while (readPosition != -1)
				{
					if (output.Length > readPosition)
					{
						char c = output[readPosition];
						if (!IsValidChar(ref c, writePosition))
						{
							lastPosition = writePosition;
							return false;
						}
					}
					if (readPosition == lastEnteredChar) break;
					readPosition = FindEditPosition(output, readPosition + 1, true);
					writePosition = FindEditPosition(output, writePosition + 1, true);
				}
				if (testOnly) return true;
				readPosition = lastReadPosition;
				writePosition = start;
				while (readPosition >= 0 && output.Length > readPosition)
				{
					SetChar(output, output[readPosition], writePosition);
					if (readPosition == lastEnteredChar) break;
					readPosition = FindEditPosition(output, readPosition + 1, true);
					writePosition = FindEditPosition(output, writePosition + 1, true);
				}
				// When end is the last typed slot nothing follows, so start stays at the first
				// edit slot of the range. Otherwise the text is cut just after the last slot
				// written by the shift.
				if (end != lastEnteredChar) start = writePosition + 1;
				output.Length = Math.Min(lastEnteredChar, start);
				lastPosition = output.Length;
			}
			if (start <= end) output.Length = Math.Min(output.Length, start);
			return true;

		}
		#endregion

		#region Method - SetText
		/// <summary>
		/// Writes text from position without rejecting anything. Callers check with IsValidString
		/// first. When a character does not fit a literal slot, the literals up to the next edit
		/// slot are written and the character goes there. The second IsValidChar call applies the
		/// slot's casing to the character.
		/// </summary>
		private void SetText(StringBuilder output, string text, int position)
		{
			foreach (char c in text)
			{
				char d = c;
				if (!IsValidChar(ref d, position))
				{
					int nextPosition = FindEditPosition(output, position, true);
					while (position < nextPosition)
					{
						if (output.Length > position)
						{
							output[position] = _parsedMask[position++].Char;
						}
						else
							output.Append(_parsedMask[position++].Char);
					}
					IsValidChar(ref d, position);
				}
				if (output.Length > position)
					output[position] = d;
				else
					output.Append(d);
				position++;
			}
		}
		#endregion

		#region Method - SetChar
		/// <summary>
		/// Writes one character at position, applying slot casing. If output is shorter, the gap is
		/// padded with each literal slot's character and a space for each edit slot. For mask
		/// "##-##" and output "1", setting '5' at 4 gives "1 - 5".
		/// </summary>
		private void SetChar(StringBuilder output, char c, int position)
		{
			if (output.Length > position)
			{
				IsValidChar(ref c, position);
				output[position] = c;
				return;
			}
			while (output.Length < position)
			{
				if (_parsedMask[output.Length].IsLiteral)
				{
					output.Append(_parsedMask[output.Length].Char);
				}
				else
				{
					output.Append(' ');
				}
			}
			IsValidChar(ref c, position);
			output.Append(c);
		}
		#endregion

		#region Method - FindEditPosition
		/// <summary>
		/// Scans the inclusive range start..end forward (direction true) or backward for the first
		/// matching slot; end is clamped to the last mask index. A -1 bound or an empty range
		/// returns -1. Edit matches any non-literal slot. Assigned matches a non-literal slot below
		/// the text length, and Available one at or past it; with a null output the inner box's
		/// length is used. For mask "##-##" and output "12-", a backward Assigned search over 0..3
		/// returns 1.
		/// </summary>
		private int FindEditPosition(StringBuilder output, int start, int end, bool direction, FindType findType)
		{
			if (start == -1 || end == -1) return -1;
			if (end >= _parsedMask.Length) end = _parsedMask.Length - 1;
			if (start > end) return -1;
			for (int counter = direction ? start : end; counter >= start && counter <= end; counter += (direction ? 1 : -1))
			{
				switch (findType)
				{
					case FindType.Literal:
						if (_parsedMask[counter].IsLiteral) 
							return counter;
						break;
					case FindType.Edit:
						if (!_parsedMask[counter].IsLiteral)
							return counter;
						break;
					case FindType.Available:
						if (!_parsedMask[counter].IsLiteral && 
							((output == null ? _textBox.Text.Length : output.Length) <= counter))
							return counter;
						break;
					case FindType.Assigned:
						if (!_parsedMask[counter].IsLiteral && 
							((output == null ? _textBox.Text.Length : output.Length) > counter))
							return counter;
						break;
				}
			}
			return -1;
		}
		#endregion

		#region Method - FindEditPosition
		/// <summary>
		/// Searches edit slots from start to the end of the mask; a backward search therefore
		/// begins at the last mask index.
		/// </summary>
		public int FindEditPosition(StringBuilder output, int start, bool direction)
		{
			return FindEditPosition(output, start, _parsedMask.Length, direction, FindType.Edit);
		}
		#endregion

		#region Method - ParseMask
		/// <summary>
		/// Builds _parsedMask and _displayMask. '&amp;' consumes the next character as the prompt
		/// character for later slots and adds no position. '\\' makes the next character a literal.
		/// X, x, ?, *, # and . are edit codes. Any other character becomes an edit slot if
		/// ParseMaskCharacter returns a validator, and a literal otherwise. For "&amp;_###-\\X##"
		/// this gives 7 positions and the display text "___-X__". A trailing '&amp;' or '\\' with
		/// nothing after it is ignored.
		/// </summary>
		private bool ParseMask(string characterMask)
		{
			if (characterMask == null || characterMask.Length == 0) return false;
			ArrayList positions = new ArrayList();
			StringBuilder displayMask = new StringBuilder(characterMask.Length);
			char defaultPromptChar = _defaultPromptChar;
			for (int counter = 0; counter < characterMask.Length; counter ++)
			{
				char c = characterMask[counter];
				bool appendDefaultChar = true;
				switch (c)
				{
					case '&':
						counter ++;
						if (counter < characterMask.Length)
							defaultPromptChar = characterMask[counter];
						appendDefaultChar = false;
						continue;
					case '\\':
						counter ++;
						if (counter < characterMask.Length)
						{
							positions.Add(new MaskPosition(characterMask[counter], true, CharacterCasing.Normal));
							displayMask.Append(characterMask[counter]);
						}
						appendDefaultChar = false;
						continue;
					case 'X':
						positions.Add(new MaskPosition(c, false, CharacterCasing.Upper, AnyLetterOrDigitDelegate));
						break;
					case 'x':
						positions.Add(new MaskPosition(c, false, CharacterCasing.Normal, AnyLetterOrDigitDelegate));
						break;
					case '?':
						positions.Add(new MaskPosition(c, false, CharacterCasing.Upper, AnyCharacterDelegate));
						break;
					case '*':
						positions.Add(new MaskPosition(c, false, CharacterCasing.Normal, AnyCharacterDelegate));
						break;
					case '#':
						positions.Add(new MaskPosition(c, false, CharacterCasing.Normal, AnyDigitDelegate));
						break;
					case '.':
						positions.Add(new MaskPosition(c, false, CharacterCasing.Normal, AnyDigitOrNumberCharacterDelegate));
						break;
					default:
						// Debug builds assert when an unescaped letter or digit falls through to
						// the literal path.
						System.Diagnostics.Debug.Assert(!char.IsLetterOrDigit(c), "Character '" + c + "' is alpha-numeric. Please escape it with '\\'.");
						IsValidCharDelegate check = ParseMaskCharacter(c, counter);
						if (check != null)
							positions.Add(new MaskPosition(c, false, char.IsUpper(c) ? CharacterCasing.Upper : CharacterCasing.Normal, check));
						else
						{
							positions.Add(new MaskPosition(c, true, CharacterCasing.Normal));
							displayMask.Append(c);
							appendDefaultChar = false;
						}
						break;
				}
				if (appendDefaultChar)
					displayMask.Append(defaultPromptChar);
			}
			_parsedMask = positions.ToArray(typeof(MaskPosition)) as MaskPosition[];
			_displayMask = displayMask.ToString();
			return true;
		}

		private static IsValidCharDelegate AnyLetterOrDigitDelegate = new IsValidCharDelegate(AnyLetterOrDigit);

		/// <summary>
		/// Accepts letters and digits and applies the slot's casing, so an 'X' slot turns 'a' into
		/// 'A'.
		/// </summary>
		private static bool AnyLetterOrDigit(ref char c, CharacterCasing casing)
		{
			if (!char.IsLetterOrDigit(c))
				return false;
			switch (casing)
			{
				case CharacterCasing.Upper:
					c = char.ToUpper(c);
					break;
				case CharacterCasing.Lower:
					c = char.ToLower(c);
					break;
			}
			return true;
		}

		private static IsValidCharDelegate AnyCharacterDelegate = new IsValidCharDelegate(AnyCharacter);

		/// <summary>
		/// Accepts every character and only applies casing, so '?' uppercases and '*' keeps input
		/// as typed.
		/// </summary>
		private static bool AnyCharacter(ref char c, CharacterCasing casing)
		{
			switch (casing)
			{
				case CharacterCasing.Upper:
					c = char.ToUpper(c);
					break;
				case CharacterCasing.Lower:
					c = char.ToLower(c);
					break;
			}
			return true;
		}

		private static IsValidCharDelegate AnyDigitDelegate = new IsValidCharDelegate(AnyDigit);

		/// <summary>
		/// Digits only; casing has no effect on digits, so it is ignored.
		/// </summary>
		private static bool AnyDigit(ref char c, CharacterCasing casing)
		{
			return char.IsDigit(c);
		}

		private static IsValidCharDelegate AnyDigitOrNumberCharacterDelegate = new IsValidCharDelegate(AnyDigitOrNumberCharacter);

		/// <summary>
		/// Accepts digits plus the characters '+', '-' and '.'.
		/// </summary>
		private static bool AnyDigitOrNumberCharacter(ref char c, CharacterCasing casing)
		{
			if (char.IsDigit(c)) return true;
			switch (c)
			{
				case '+':
				case '-':
				case '.':
					return true;
			}
			return false;
		}
		#endregion

		#region Method - IsValidChar
		/// <summary>
		/// Checks one character against one mask slot and may rewrite it through the ref parameter.
		/// Positions past the mask fail. A literal slot matches its own character in either case,
		/// and the value is converted to the literal's case: an escaped 'X' accepts 'x' and turns
		/// it into 'X'. An edit slot takes a space when AllowSpace is set, then its validator, and
		/// otherwise needs an exact match.
		/// </summary>
		protected bool IsValidChar(ref char value, int position)
		{
			if (position >= _parsedMask.Length) return false;
			MaskPosition positionInfo = _parsedMask[position];
			if (positionInfo.IsLiteral)
			{
				if (char.IsUpper(positionInfo.Char))
				{
					char testChar = char.ToUpper(value);
					if (testChar == positionInfo.Char)
					{
						value = testChar;
						return true;
					}
				}
				else
				{
					char testChar = char.ToLower(value);
					if (testChar == positionInfo.Char)
					{
						value = testChar;
						return true;
					}
				}
				return false;
			}
			if (_allowSpace && value == ' ')
				return true;
			if (positionInfo.CheckMethod != null)
				return positionInfo.CheckMethod(ref value, positionInfo.Casing);
			return positionInfo.Char == value;
		}
		#endregion

		#region Method - IsLiteral
		protected bool IsLiteral(int position)
		{
			//Simple checks
			if (position >= _parsedMask.Length) return false;

			return _parsedMask[position].IsLiteral;
		}
		#endregion

		#region Method - IsValidString
		/// <summary>
		/// Simulates placing text from position without writing. When a character does not match
		/// the literal at the current slot, it skips ahead to the next edit slot, so both "1234"
		/// and "12-34" fit "##-##". On success lastPosition is the slot of the last character
		/// placed, 4 in both cases; for empty text it stays at position. Running past the mask
		/// fails, and lastPosition becomes the mask length when no edit slot is left.
		/// </summary>
		public bool IsValidString(StringBuilder output, string text, int position, out int lastPosition)
		{
			lastPosition = position;
            if (text != null && text.Length > 0)
            {
                foreach (char c in text)
                {
                    if (lastPosition >= _parsedMask.Length) return false;
                    char copyC = c;
                    if (IsLiteral(lastPosition) && !IsValidChar(ref copyC, lastPosition))
                    {
                        if (output == null)
                        {
                            output = new StringBuilder(position);
                            output.Append(' ', position);
                            output.Append(text);
                        }

                        lastPosition = FindEditPosition(output, lastPosition, true);
                        if (lastPosition == -1)
                        {
                            lastPosition = _parsedMask.Length;
                            return false;
                        }
                    }
                    if (!IsValidChar(ref copyC, lastPosition))
                        return false;
                    lastPosition += 1;
                }
                lastPosition -= 1;
            }
			return true;
		}
		#endregion

		#region Method - ParseMaskCharacter
		/// <summary>
		/// Extension hook for subclasses: returning a validator makes character c an edit slot.
		/// This base version returns null, so any character not among the built-in codes becomes a
		/// literal.
		/// </summary>
		internal virtual IsValidCharDelegate ParseMaskCharacter(char c, int position)
		{
			return null;
		}
		#endregion

		#region Method - AttachTextboxEvents
		private void AttachTextBoxEvents()
		{
			_textBox.Resize += new EventHandler(_textBox_Resize);
		}
		#endregion

		#region Event Handler - _textBox_Resize
		private void _textBox_Resize(object sender, System.EventArgs e)
		{
			// The outer control follows the inner box's size, which is itself docked to fill, and
			// repaints so the cached background is rebuilt.
			this.Size = _textBox.Size;
			InvalidateControl();
		}
		#endregion
		
		#region Method - InvalidateControl
		private void InvalidateControl()
		{
			// Both must repaint: the outer control redraws the bitmap, and the inner box paints
			// with the brush made from it.
			Invalidate();
			_textBox.Invalidate();
		}
		#endregion

		/// <summary>
		/// Char holds either the literal character or the mask code that created the slot.
		/// CheckMethod is null for literals and for slots that need an exact character match.
		/// </summary>
		private struct MaskPosition
		{
			public char Char;
			public bool IsLiteral;
			public CharacterCasing Casing;
			public IsValidCharDelegate CheckMethod;

			public MaskPosition(char c, bool isLiteral, CharacterCasing casing)
			{
				Char = c;
				IsLiteral = isLiteral;
				Casing = casing;
				CheckMethod = null;
			}

			public MaskPosition(char c, bool isLiteral, CharacterCasing casing, IsValidCharDelegate checkMethod) :
				this(c, isLiteral, casing)
			{
				CheckMethod = checkMethod;
			}
		}

		/// <summary>
		/// When a mask is set, intercepts keystrokes and clipboard and undo messages and routes
		/// them through the outer control's Insert, Replace and Remove. It keeps a one-level undo
		/// snapshot in place of the TextBox's own.
		/// </summary>
		private sealed class EditTextBox : TextBox
		{
			private const int EM_SCROLLCARET = 0x00B7;
			private const int EM_LIMITTEXT = 0x00C5;
			private const int EM_UNDO = 0x00C7;
			private const int WM_CUT = 0x0300;
			private const int WM_COPY = 0x0301;
			private const int WM_PASTE = 0x0302;
			private const int WM_CLEAR = 0x0303;
			private const int WM_UNDO = 0x0304;

			public EditTextBox (PromptMaskedEdit edit) : base()
			{
				_edit = edit;
			}

			/// <summary>
			/// Places one typed character. A selection becomes a Replace of that range, overwrite
			/// mode a Replace with end -1, and otherwise an Insert. _caret receives the last slot
			/// written. If that slot is the end of the text, literals that follow are appended at
			/// once. For mask "##-##", typing '2' after "1" yields "12-" with _caret at 3.
			/// </summary>
			private bool PlaceChar(char c, int start, int length, bool overwrite)
			{
				//Get the output and input strings
				_caret = start;
				if (start < _edit._parsedMask.Length)
				{
					_edit._output.Length = 0;
					_edit._output.Append(this.Text);
					if (length > 0)
					{
						//Selected text. Replace or insert
						int end = start + length - 1;
						if (!_edit.Replace(_edit._output, Convert.ToString(c), start, end, out _caret))
							return false;
					}
					else if (overwrite)
					{
						//Overwrite mode - simple replace
						if (!_edit.Replace(_edit._output, Convert.ToString(c), start, -1, out _caret))
							return false;
					}
					else
					{
						//Insert mode - simple insert
						if (!_edit.Insert(_edit._output, Convert.ToString(c), start, out _caret))
							return false;
					}
					if (_caret + 1 == _edit._output.Length)
					{
						//Put literals on the end of the string
						_caret ++;
						while (_caret < _edit._parsedMask.Length && _edit._parsedMask[_caret].IsLiteral)
							_edit._output.Append(_edit._parsedMask[_caret++].Char);
					}
					// After a delete, the text is written through SetOutputToText, which saves the
					// pre-change text for undo. A run of typed characters then writes Text
					// directly, so one undo returns to the state before the run began.
					if (!_direction)
						SetOutputToText(_edit._output.ToString(), false);
					else
						Text = _edit._output.ToString();
					_direction = true;
					return true;
				}
				return false;
			}

			/// <summary>
			/// Deletes the selection or one character for Back or Delete. The outer Remove shifts
			/// later characters left. The caret then moves to the edit slot at or after the
			/// resulting position. makeUndo forces an undo snapshot even in the middle of a run of
			/// deletes.
			/// </summary>
			private bool Delete(Keys keyCode, int start, int length, bool makeUndo)
			{
				//Get the output and input strings
				_caret = start;
				_edit._output.Length = 0;
				_edit._output.Append(Text);
				int end, position;
				if (length == 0)
				{
					if (keyCode == Keys.Back)
					{
						if (start == 0) return true;
						position = _edit.FindEditPosition(_edit._output, 0, start - 1, false, FindType.Edit);
						if (position == -1)
						{
							// We're on the first char, so it can be removed
							length += start + 1;
							start = 0;
						}
						else 
						{
							start = position;
							// For some bizarre reason if we hit the 2nd char, backspace then
							// deletes the 1st char too. So we need to make length 2
							if (start == 0) length = 2;
						}
					}
					else
					{
						// Delete with the caret at the end of the mask has nothing to remove; true
						// is returned so no beep sounds.
						if (start + length == _edit._parsedMask.Length) return true;
					}
				}
				end = (length > 0) ? start + length - 1 : start;
				if (_edit.Remove(_edit._output, start, end, out position, false))
				{
					//We're using undo if the chars are shifting
					if (_edit._output.ToString() != Text)
					{
						// The first change after typing, or one that asks for undo, is saved
						// through SetOutputToText; later deletes in the same run write Text
						// directly.
						if (_direction || makeUndo)
						{
							SetOutputToText(_edit._output.ToString(), false);
							_direction = false;
						}
						else
							Text = _edit._output.ToString();
						_caret = start;
					}
					else if (length > 0)
						_caret = position; // We may be replacing it with the same literal because everything got moved left
					else if (keyCode == Keys.Delete)
						_caret = _edit.FindEditPosition(_edit._output, start, true);
					else if (keyCode == Keys.Back)
						_caret = _edit.FindEditPosition(_edit._output, 0, start, false, FindType.Edit);
					if (_caret == -1)
						_caret = _edit.FindEditPosition(_edit._output, start, true);
				}
				else
				{
					return false;
				}
				if (_caret != -1)
				{
					// The caret skips forward past literals to the next edit slot; if none is left
					// it stays at _caret.
					int edit = _edit.FindEditPosition(_edit._output, _caret, true);
					if (edit == -1)
						Select(_caret, 0);
					else
						Select(edit, 0);
				}
				_edit.InvalidateControl();
				return true;
			}

			/// <summary>
			/// Pastes text, trimmed first, over the selection, or inserts it at the caret when
			/// nothing is selected. Empty text deletes the selection instead. A rejected paste
			/// returns false with Text unchanged, since only the scratch buffer was edited.
			/// Afterwards the caret goes to the first edit slot after the pasted text, or 0 if
			/// there is none.
			/// </summary>
			internal bool PasteInternal(string text)
			{
				int start = SelectionStart;
				int length = SelectionLength;
				try
				{
					if (text != null)
						text = text.Trim();
					if (text == null || text.Length == 0)
					{
						if (!Delete(Keys.Delete, start, length, true))
							return false;
					}
					else
					{
						_edit._output.Length = 0;
						_edit._output.Append(Text);
						int lastPosition;
						// The range end passed here is start+length-1, as PlaceChar passes it;
						// with no selection the text is inserted.
						if (!(length > 0 ? _edit.Replace(_edit._output, text, start, start + length - 1, out lastPosition) : _edit.Insert(_edit._output, text, start, out lastPosition)))
							return false;
						SetOutputToText(_edit._output.ToString(), false);
						Text = _edit._output.ToString();
						SelectionStart = Math.Max(0, _edit.FindEditPosition(_edit._output, lastPosition + 1, true));
						SelectionLength = 0;
					}
					_edit.InvalidateControl();
				}
				finally
				{
					// Resets the typing/deleting flag whether or not the paste succeeded, so the
					// next delete takes a fresh undo snapshot.
					_direction = true;
				}
				return true;
			}

			protected override void OnKeyDown(KeyEventArgs e)
			{
				base.OnKeyDown (e);
				if (_edit._mask == null || _edit._mask.Length == 0) return;
				Keys keyCode = e.KeyCode;
				// Enter and Escape also produce a KeyPress character; clearing the flag makes
				// OnKeyPress ignore it.
				if (keyCode == Keys.Enter || keyCode == Keys.Escape)
					_handleKeyPress = false;
				if (keyCode == Keys.Insert && e.Modifiers == 0)
				{
					_isOverwrite = !_isOverwrite;
					return;
				}
				// Ctrl+letter produces a control character in KeyPress. Ctrl+H is treated as
				// Backspace; any other is skipped.
				if (e.Control && char.IsLetter((char)keyCode))
				{
					if (keyCode == Keys.H)
						keyCode = Keys.Back;
					else
					{
						_handleKeyPress = false;
						return;
					}
				}
				if (keyCode == Keys.Delete || keyCode == Keys.Back)
				{
					if (!ReadOnly)
					{
						int start = SelectionStart;
						int length = SelectionLength;
						switch (e.Modifiers)
						{
							case Keys.Control:
								if (length == 0)
								{
									// Ctrl+Delete clears from the caret to the end of the mask.
									if (keyCode == Keys.Delete)
										length = _edit._parsedMask.Length - start;
									else
									{
										// Ctrl+Back clears from 0 through the caret. With the
										// caret at 3 that is slots 0..3; at the mask end it is the
										// whole mask.
										length = (start == _edit._parsedMask.Length) ?
											start : start + 1;
										start = 0;
									}
								}
								break;
							case Keys.Shift:
								if (keyCode == Keys.Delete)
									keyCode = Keys.Back;
								break;
						}
						if (!_handleKeyPress)
							_handleKeyPress = true;
						if (!Delete(keyCode, start, length, false))
							PlayBeep();
						// The default TextBox deletion is suppressed because Delete has already
						// changed the text.
						e.SuppressKeyPress = true;
					}
					return;
				}
			}

			/// <summary>
			/// Every typed character goes through PlaceChar, and Handled is set so the TextBox
			/// never inserts raw input. A single press is skipped after OnKeyDown clears
			/// _handleKeyPress, and the flag is then set again.
			/// </summary>
			protected override void OnKeyPress(KeyPressEventArgs e)
			{
				base.OnKeyPress (e);
				if (_edit._mask == null || _edit._mask.Length == 0) return;

				if (!_handleKeyPress)
				{
					_handleKeyPress = true;
					return;
				}
				
				if (!ReadOnly)
				{
					int start = this.SelectionStart;
					int length = this.SelectionLength;

					if (PlaceChar(e.KeyChar, start, length, _isOverwrite))
					{
						this.SelectionStart = _caret + 1;
						if (length > 0) this.SelectionLength = 0;
					}
					else
						PlayBeep();
					e.Handled = true;
					_edit.InvalidateControl();
				}
			}

			protected override bool IsInputKey(Keys keyData)
			{
				// Return is not treated as an input key, so Enter is left to the form's dialog-key
				// processing.
				if ((keyData & Keys.KeyCode) == Keys.Return)
					return false;
				return base.IsInputKey (keyData);
			}

			protected override void OnTextChanged(EventArgs e)
			{
				base.OnTextChanged (e);
				// Raises the outer control's TextChanged so its subscribers see edits made in the
				// inner box.
				_edit.OnTextChanged(e);
			}

			protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
			{
				bool returnValue = base.ProcessCmdKey (ref msg, keyData);
				// Ctrl+A selects all when the base TextBox has not already handled it.
				if (!returnValue && keyData == (Keys.A | Keys.Control))
				{
					SelectAll();
					returnValue = true;
				}
				return returnValue;
			}

			protected override void OnGotFocus(EventArgs e)
			{
				base.OnGotFocus (e);
				// Takes an undo snapshot on entry and repaints so the prompt hides and the mask
				// hint appears.
				UndoCheckpoint();
				_edit.InvalidateControl();
			}

			protected override void OnLostFocus(EventArgs e)
			{
				base.OnLostFocus (e);
				_edit.InvalidateControl();
			}

			protected override void WndProc(ref Message m)
			{
                if (_edit._mask != null)
                {
                    switch (m.Msg)
                    {
                        // With a mask set, scroll-caret and text-limit messages are swallowed and
                        // undo, cut, copy, paste and clear are handled here. Undo restores the
                        // snapshot through SetOutputToText, which first saves the current text, so
                        // a second undo swaps back.
                        case EM_SCROLLCARET:
                        case EM_LIMITTEXT:
                            return;
                        case EM_UNDO:
                        case WM_UNDO:
                            SetOutputToText(_undo, true);
                            return;
                        case WM_CUT:
                            // Cut is a copy followed by a masked clear; it beeps when read-only or
                            // when the clear is rejected.
                            if (!ReadOnly && WmCopy())
                            {
                                if (!WmClear())
                                {
                                    PlayBeep();
                                }
                            }
                            else
                                PlayBeep();
                            return;
                        case WM_COPY:
                            WmCopy();
                            return;
                        case WM_PASTE:
                            if (!WmPaste())
                                PlayBeep();
                            return;
                        case WM_CLEAR:
                            if (!WmClear())
                                PlayBeep();
                            return;
                    }
                }
				base.WndProc (ref m);
			}

			private bool WmClear()
			{
				if (!ReadOnly)
				{
					int start = SelectionStart;
					int length = SelectionLength;
					return Delete(Keys.Delete, start, length, false);
				}
				return false;
			}

			private bool WmCopy()
			{
				string selectedText = SelectedText;
				// An empty selection hands SharedToolbox.SetClipboard a null value instead of an
				// empty string; the method returns true in every case.
				if (selectedText.Length == 0)
				{
                    SharedToolbox.SetClipboard(DataFormats.Text, null);
				}
				else
				{
                    SharedToolbox.SetClipboard(DataFormats.Text, selectedText);
				}
				return true;
			}

			private bool WmPaste()
			{
				if (!ReadOnly)
				{
                    string clipboard = SharedToolbox.GetClipboard(DataFormats.Text) as string;
					if (clipboard != null)
					{
						if (PasteInternal(clipboard))
						{
							// After a paste, the undo selection length becomes the length of the
							// untrimmed clipboard text, so an undo selects that many characters
							// from the old selection start.
							_undoLength = clipboard == null ? 0 : clipboard.Length;
							return true;
						}
					}
				}
				return false;
			}

			private void PlayBeep()
			{
				// MessageBeep with -1 plays the simple default beep, and only when BeepOnError is
				// set.
				if (_edit._beepOnError)
					SafeNativeMethods.MessageBeep(-1);
			}

			internal void ClearUndoList()
			{
				// Drops the undo snapshot; an undo before the next checkpoint then sets Text to
				// null.
				_undo = null;
			}

			#region Properties
			private PromptMaskedEdit _edit;

			/// <summary>
			/// Toggled by an unmodified Insert key; when set, typing overwrites through Replace
			/// instead of inserting.
			/// </summary>
			private bool _isOverwrite;

			/// <summary>
			/// The slot reported by the last PlaceChar or Delete. OnKeyPress sets the caret one
			/// past it.
			/// </summary>
			private int _caret;
			#endregion
			#region Forwarding Undo Methods
			/// <summary>
			/// Single-level undo: the text and selection captured at the last checkpoint.
			/// </summary>
			private string _undo;
			private int _undoStart;
			private int _undoLength;

			private void SetOutputToText(string newOutput, bool select)
			{
				// The old selection is read before the new checkpoint overwrites it, so
				// select=true restores the selection saved with the text being restored.
				int undoStart = _undoStart;
				int undoLength = _undoLength;
				UndoCheckpoint();
				Text = newOutput;
				if (select)
				{
					SelectionStart = undoStart;
					SelectionLength = undoLength;
				}
				_edit.InvalidateControl();
			}

			private void UndoCheckpoint()
			{
				_undo = Text;
				_undoStart = SelectionStart;
				_undoLength = SelectionLength;
			}
			#endregion

			/// <summary>
			/// Cleared by OnKeyDown when the next KeyPress must be ignored; OnKeyPress and deletes
			/// set it again.
			/// </summary>
			private bool _handleKeyPress = true;

			/// <summary>
			/// True after typing or pasting, false after a delete that changed the text; each
			/// switch between the two takes an undo snapshot.
			/// </summary>
			private bool _direction = true;
		}

		/// <summary>
		/// Validator for one edit slot; it may rewrite c in place to apply the given casing.
		/// </summary>
		internal delegate bool IsValidCharDelegate(ref char c, CharacterCasing casing);

		private enum FindType
		{
			Literal,
			Edit,
			Available,
			Assigned
		}
	}
}

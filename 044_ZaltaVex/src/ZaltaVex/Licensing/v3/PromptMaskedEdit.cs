/*
 * Hosts an inner TextBox that restricts typing, deleting, pasting and cutting to a character mask,
 * and paints the unfilled rest of the mask in a faded color behind the typed text. Setting Mask
 * runs ParseMask, which builds one MaskPosition per output position (a literal, or an editable
 * slot with a validator and casing) and a display string of literals and prompt characters. Key
 * and clipboard handlers in EditTextBox copy the box's text into the shared _output builder, call
 * Insert, Replace or Remove on the outer control to validate and shift characters, and write
 * _output back to the box. OnPaintBackground composes the background, an optional fade, and either
 * the prompt or the mask tail into the cached _back bitmap. That bitmap also becomes the pattern
 * brush WndProc hands to the edit box for its own background. The editing helpers need _output,
 * which the Mask setter creates the first time a mask is set.
 */
using System;
using System.Security.Permissions;
using WinForms = System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Collections;
using System.Text;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// The outer control only frames the docked text box: SetBoundsCore pins its height to the
	/// box's preferred height, and Text, selection, ReadOnly and password settings pass through to
	/// the inner box.
	/// </summary>
	[Serializable]
	class PromptMaskedEdit : WinForms.Control 
	{	
		#region Masked Edit Handling
	
		#region Static members

		#region Validation delegate and methods

		/// <summary>
		/// A validator gets the candidate character by reference so it can rewrite it to the
		/// position's casing, and returns false to reject it. The casing passed in is the
		/// MaskPosition's, not the text box's CharacterCasing.
		/// </summary>
		internal delegate bool IsValidCharDelegate(ref char c, WinForms.CharacterCasing casing);

		/// <summary>
		/// Shared delegate instances, so ParseMask reuses one object per rule instead of allocating
		/// one for each mask position.
		/// </summary>
		private static IsValidCharDelegate AnyLetterOrDigitDelegate = new IsValidCharDelegate(AnyLetterOrDigit);

		private static IsValidCharDelegate AnyCharacterDelegate = new IsValidCharDelegate(AnyCharacter);

		private static IsValidCharDelegate AnyDigitDelegate = new IsValidCharDelegate(AnyDigit);

        private static IsValidCharDelegate AnyDigitOrNumberCharacterDelegate = new IsValidCharDelegate(AnyDigitOrNumberCharacter);

		/// <summary>
		/// Accepts letters and digits only; with Upper casing 'a' becomes 'A', and with Normal the
		/// character is left unchanged.
		/// </summary>
		private static bool AnyLetterOrDigit(ref char c, WinForms.CharacterCasing casing)
		{
			if (!Char.IsLetterOrDigit(c))
				return false;
						
			switch (casing)
			{
				case WinForms.CharacterCasing.Upper:
					c = Char.ToUpper(c);
					break;

				case WinForms.CharacterCasing.Lower:
					c = Char.ToLower(c);
					break;
			}

			return true;
		}

		/// <summary>
		/// Accepts every character and only applies casing, so a '?' position turns typed 'q' into
		/// 'Q'.
		/// </summary>
		private static bool AnyCharacter(ref char c, WinForms.CharacterCasing casing)
		{
				switch (casing)
				{
					case WinForms.CharacterCasing.Upper:
						c = Char.ToUpper(c);
						break;

					case WinForms.CharacterCasing.Lower:
						c = Char.ToLower(c);
						break;
				}

			return true;
		}

		/// <summary>
		/// Casing is ignored and the character is never rewritten.
		/// </summary>
		private static bool AnyDigit(ref char c, WinForms.CharacterCasing casing)
		{
			return Char.IsDigit(c);
		}

        /// <summary>
        /// Digits plus '+', '-' and '.'. Each position is checked alone, so consecutive '.'
        /// positions accept any mix such as "-.+5".
        /// </summary>
        private static bool AnyDigitOrNumberCharacter(ref char c, WinForms.CharacterCasing casing)
        {
            if (Char.IsDigit(c))
                return true;
            else
            {
                switch (c)
                {
                    case '+':
                    case '-':
                    case '.':
                        return true;
                }
            }

            return false;
        }

		#endregion

		#region Parsed Mask struct 

		/// <summary>
		/// One entry per output position. Char holds the literal for literal entries and the mask
		/// code for editable ones; a null CheckMethod makes IsValidChar fall back to exact equality
		/// with Char.
		/// </summary>
		private struct MaskPosition
		{
			public char Char;
			public bool IsLiteral;
			public WinForms.CharacterCasing Casing;
			public IsValidCharDelegate CheckMethod;

			/// <summary>
			/// Used for literals, which carry no validator.
			/// </summary>
			public MaskPosition(char c, bool isLiteral, WinForms.CharacterCasing casing)
			{
				this.Char = c;
				this.IsLiteral = isLiteral;
				this.Casing = casing;
				this.CheckMethod = null;
			}

			public MaskPosition(char c, bool isLiteral, WinForms.CharacterCasing casing, IsValidCharDelegate checkMethod)
				:this(c, isLiteral, casing)
			{
				this.CheckMethod = checkMethod;
			}
		}

		#endregion

		#region EditTextBox 

		/// <summary>
		/// The real input control. It keeps a reference to the outer control to reach _parsedMask,
		/// the shared _output buffer and the Insert, Replace, Remove and FindEditPosition helpers.
		/// </summary>
		private sealed class EditTextBox : WinForms.TextBox
		{
			#region Fields

			private PromptMaskedEdit _edit;

			/// <summary>
			/// Set false in OnKeyDown to swallow the KeyPress that follows Enter, Escape or a
			/// Ctrl+letter, and set back to true by that KeyPress.
			/// </summary>
			bool _handleKeyPress = true;
			/// <summary>
			/// Toggled by the Insert key; when true PlaceChar overwrites instead of inserting.
			/// </summary>
			bool _isOverwrite = false;
			int _caret = 0; // represents caret position in the new string
			/// <summary>
			/// In practice false means the last edit was a deletion. PlaceChar records an undo
			/// snapshot only when it is false, and Delete only when it is true or makeUndo is set,
			/// so snapshots are taken when switching between typing and deleting, not on every key.
			/// </summary>
			bool _direction = true; // defines at what side the text moving during insert/replace/delete methods
			/// <summary>
			/// Snapshot restored by an undo message, with the selection saved beside it. WmPaste
			/// replaces _undoLength with the pasted length.
			/// </summary>
			string _undo = null;
			int _undoStart = 0;
			int _undoLength = 0;

			#endregion

			#region Constructor

			public EditTextBox(PromptMaskedEdit edit)
			{
				this._edit = edit;
			}

			#endregion

			#region Auxiliary methods

			/// <summary>
			/// places a single printable symbol in the control
			/// </summary>
			private bool PlaceChar(char c, int start, int length, bool overwrite)
			{
				// Until an edit succeeds, _caret stays at the requested start.
				_caret = start;

				// Positions at or beyond the parsed mask length have no slot, so the key is
				// rejected and the caller beeps.
				if (start < _edit._parsedMask.Length)
				{
					// The edit works on a copy in _output; if the helper rejects the character,
					// the box text is never touched.
					_edit._output.Length = 0;					
					_edit._output.Append(this.Text);

					if (length > 0)
					{
						// Selection ranges are inclusive: start 2 with length 3 replaces positions
						// 2 to 4.
						int end = start + length - 1;

						if (!_edit.Replace(_edit._output, c.ToString(), start, end, out _caret)) return false;
					}
					else
					{
						if (overwrite)
						{
							// An end of -1 makes Replace write over the existing character without
							// shifting the rest.
							if (!_edit.Replace(_edit._output, c.ToString(), start, -1, out _caret)) return false;
						}
						else
						{
							if (!_edit.Insert(_edit._output, c.ToString(), start, out _caret)) return false;
						}
					}

					// When the placed character is the last one in the text, literals that follow
					// it are appended at once. With mask "##-##" and text "1", typing '2' yields
					// "12-".
					if (_caret + 1 == _edit._output.Length)
					{
						++_caret;

						while (_caret < _edit._parsedMask.Length && _edit._parsedMask[_caret].IsLiteral)
							_edit._output.Append(_edit._parsedMask[_caret++].Char);
					}

					// The first character typed after a deletion records an undo snapshot; further
					// typing sets Text directly.
					if (!_direction)
						SetOutputToText(_edit._output.ToString(), false);
					else
						this.Text = _edit._output.ToString();
						
					_direction = true;

					return true;
				}
				else
					return false;
			}

			/// <summary>
			/// clear a part of the control
			/// </summary>
			private bool Delete(WinForms.Keys keyCode, int start, int length, bool makeUndo)
			{
				// _output is reloaded from the current text so Remove works on a copy.
				_caret = start;

				_edit._output.Length = 0;
				_edit._output.Append(this.Text);
				int lastPosition;

				if (length == 0)
				{
					// ... in deleting situation if not at the very end or very beginning of the string ... 
					if (keyCode == WinForms.Keys.Back)
					{
						// Backspace at position 0 has nothing to erase but still counts as
						// success, so no beep.
						if (start == 0) return true;

						// Looks backwards from the character left of the caret for the nearest
						// editable slot. Only that slot is erased, so Backspace steps over
						// literals.
						int i = _edit.FindEditPosition(_edit._output, 0, start - 1, false, FindType.Edit);

						if (i == -1)
						{
							// Only literals lie before the caret, so everything from 0 through
							// start is removed. With mask "(###)" and the caret at 1, this removes
							// positions 0 and 1.
							length += (start + 1);
							start = 0;
						}
						else
						{
							start = i;
							if (start == 0) length = 2;
						}
					}
					else
					{
						// Delete at the very end of the mask has nothing to the right and is
						// treated as done.
						if (start + length == _edit._parsedMask.Length) return true;						
					}
				}

				int end = length > 0 ? start + length - 1 : start;

				// Remove shifts later editable characters left to fill the gap and may fail if a
				// shifted character does not fit its new slot.
				if (!_edit.Remove(_edit._output, start, end, out lastPosition, false)) return false;
					
				if (_edit._output.ToString() != this.Text)
				{
					// The first deletion after typing, or an empty paste (makeUndo), records an
					// undo snapshot; later deletes set Text directly.
					if (_direction || makeUndo)
					{
						SetOutputToText(_edit._output.ToString(), false);
						_direction = false;
					}
					else
						this.Text = _edit._output.ToString();
					
					_caret = start;
				}
				// if no text was deleted
				else
				{
					// if handling selection deleting 
					if (length > 0)
					{
						// Nothing changed, so only the caret moves: a selection delete goes to
						// where Remove stopped, Delete goes to the next editable slot, and
						// Backspace goes to the previous one.
						_caret = lastPosition;
					}
					// if handling simple deleting
					else
					{
						if (keyCode == WinForms.Keys.Delete)
						{
							_caret = _edit.FindEditPosition(_edit._output, start, true);
						}
						else if (keyCode == WinForms.Keys.Back)
						{
							_caret = _edit.FindEditPosition(_edit._output, 0, start, false, FindType.Edit);
						}
					}

					if (_caret == -1) _caret = _edit.FindEditPosition(_edit._output, start, true);
				}

				// The caret is then pushed forward onto an editable slot so it does not rest on a
				// literal; it stays put if none remains to the right.
				if (_caret != -1)
				{
					int i = _edit.FindEditPosition(_edit._output, _caret, true);
						
					if (i == -1)
						this.Select(_caret, 0);
					else
						this.Select(i, 0);
				}

				_edit.InvalidateControl();

				return true;
			}

			#endregion

			#region Internal Methods and Event Handlers

			// used internal because TextBox accepts additional symbols
			internal bool PasteInternal(string text)
			{
				// Selection is read first because it decides between replacing the selected range
				// and inserting at the caret.
				int start = this.SelectionStart;
				int length = this.SelectionLength;

				try
				{
					// Surrounding whitespace is dropped; a null, empty or blank paste behaves like
					// Delete over the selection.
					if (text != null) text = text.Trim();

					if (text == null || text.Length == 0)
					{
						if (!Delete(WinForms.Keys.Delete, start, length, true)) return false;
					}
					else
					{
						_edit._output.Length = 0;
						_edit._output.Append(this.Text);

						int caret;

						// If any pasted character fails its mask position, the whole paste is
						// rejected and the box keeps its text, since only the _output copy was
						// changed.
						if (!(length > 0 ? _edit.Replace(_edit._output, text, start, start + length - 1, out caret) : _edit.Insert(_edit._output, text, start, out caret))) return false;
									
						SetOutputToText(_edit._output.ToString(), false);
						this.Text = _edit._output.ToString();

						// The caret goes to the first editable slot after the last pasted
						// character, or to 0 when no editable slot is left.
						this.SelectionStart = Math.Max(0, _edit.FindEditPosition(_edit._output, caret + 1, true));
						this.SelectionLength = 0;
					}

					_edit.InvalidateControl();
				}
				finally
				{
					// Reset in finally, so the next deletion records an undo snapshot even if the
					// paste threw.
					_direction = true; 
				}

				return true;
			}
			
			protected override void OnKeyDown(WinForms.KeyEventArgs e)
			{
				base.OnKeyDown(e);

				// skip this if mask is not entered
				if (_edit._mask == null || _edit._mask.Length == 0) return;

				// Without a mask the base TextBox handles keys alone.
				WinForms.Keys key = e.KeyCode;

				// we do not want KeyPress of enter key to invoke form's default button
				if (key == WinForms.Keys.Return || key == WinForms.Keys.Escape) 
					_handleKeyPress = false;

				// Insert with no modifiers switches between insert and overwrite modes.
				if (key == WinForms.Keys.Insert && e.Modifiers == WinForms.Keys.None)
				{
					_isOverwrite = !_isOverwrite;

				}
				else
				{
					// Keys values for letters equal their uppercase character codes, so this
					// detects Ctrl plus a letter. Ctrl+H becomes Backspace; any other Ctrl+letter
					// swallows the following KeyPress so its control character is never placed.
					if (e.Control && Char.IsLetter((char)key))
					{
						// ctrl+H makes delete operation
						if (key == WinForms.Keys.H)
						{							
							key = WinForms.Keys.Back;							
						}
						else
						{
							_handleKeyPress = false;							
							return;
						}
					}

					if ((key == WinForms.Keys.Delete || key == WinForms.Keys.Back) && !this.ReadOnly)
					{
						int selStart = this.SelectionStart;
						int selLength = this.SelectionLength;

						// Shift+Delete acts as Backspace. Ctrl+Delete with no selection erases to
						// the mask end: mask length 10 and caret 4 gives range 4 to 9.
						// Ctrl+Backspace erases from 0 through the caret: caret 4 gives range 0 to
						// 4.
						switch (e.Modifiers)
						{
							case WinForms.Keys.Shift:
								if (key == WinForms.Keys.Delete)
								{
									key = WinForms.Keys.Back;
									break;
								} 
								break;

							case WinForms.Keys.Control:
								// if user presses ctrl+Del then delete to the end of string
								// if user presses ctrl+backspace then delete to the begining of string
								if (selLength == 0)
								{
									if (key == WinForms.Keys.Delete)
									{
										selLength = _edit._parsedMask.Length - selStart;
									}
									else
									{
										selLength = (selStart == _edit._parsedMask.Length ? selStart : selStart + 1);
										selStart = 0;
									}
								}
								break;

							default:
								// handle simple deleting
								break;
						}

						// The key is fully handled here, so any earlier request to skip a KeyPress
						// is cleared.
						if (!_handleKeyPress) _handleKeyPress = true;

						if (!Delete(key, selStart, selLength, false)) this.PlayBeep();

						// Stops the Backspace or Delete character from reaching OnKeyPress and the
						// base TextBox.
						e.SuppressKeyPress = true;
					}
				}
			}

			protected override void OnKeyPress(WinForms.KeyPressEventArgs e)
			{
				base.OnKeyPress(e);

				// skip this if mask is not entered
				if (_edit._mask == null || _edit._mask.Length == 0) return;

				// if handleKeyPress is set to false, it means that we should skip a key and unset the flag
				if (!_handleKeyPress) 
				{
					_handleKeyPress = true;
				}
				else
				{
					if (!this.ReadOnly)
					{
						int start = this.SelectionStart;
						int length = this.SelectionLength;

						// if place successfully try to move caret to the right and 
						if (PlaceChar(e.KeyChar, start, length, _isOverwrite))
						{
							// Moves the caret one past the index that PlaceChar reported and
							// collapses any selection that was replaced.
							this.SelectionStart = _caret + 1;

							if (length > 0) 
								this.SelectionLength = 0;
						}
						else
						{
							// play invalid operation sound 
							this.PlayBeep();
						}

						// Marked handled even when rejected, so the base TextBox never inserts the
						// raw character itself.
						e.Handled = true;

						_edit.InvalidateControl();
					}
				}
			}

			protected override bool IsInputKey(WinForms.Keys keyData)
			{
				// if key is enter then return false because we don't want enter to invoke form's default button
				if ((keyData & WinForms.Keys.KeyCode) == WinForms.Keys.Return) 					
					return false;

				return base.IsInputKey(keyData);
			}

			protected override void OnTextChanged(EventArgs e)
			{
				base.OnTextChanged (e);
				_edit.OnTextChanged(e);
			}

			protected override bool ProcessCmdKey(ref WinForms.Message msg, WinForms.Keys keyData)
			{
				bool result = base.ProcessCmdKey (ref msg, keyData);

				if (!result)
				{
					// Ctrl+A selects all when the base class did not already consume the key.
					if (keyData == (WinForms.Keys.A | WinForms.Keys.Control))
					{
						this.SelectAll();
						result = true;
					}
				}

				return result;
			}

			protected override void OnGotFocus(EventArgs e)
			{				
				base.OnGotFocus (e);
								
				// Entering the box records its text, so an undo can return to the state it had on
				// entry.
				UndoCheckpoint();

				// Repaints because the prompt and, with HideMaskOnLeave, the mask tail depend on
				// focus.
				_edit.InvalidateControl();
			}

			protected override void OnLostFocus(EventArgs e)
			{
				base.OnLostFocus (e);
				_edit.InvalidateControl();
			}

			#endregion

			#region Messages Handling

			void PlayBeep()
			{
				// BeepOnError on the outer control governs every audible rejection from the key,
				// paste, cut and clear paths.
				if (_edit._beepOnError) SafeNativeMethods.MessageBeep(-1);
			}

			protected override void WndProc(ref WinForms.Message m)
			{
				if (_edit._mask != null)
				{
					// handle this messages by myself
					switch (m.Msg)
					{
						// With a mask active, these messages are consumed so the base edit control
						// never runs its own caret scrolling, length limit, undo or clipboard
						// edits on masked text.
						case 183: // EM_SCROLLCARET
						case 197: // EM_LIMITTEXT
							return;
						case SharedToolbox.Win32.WM.UNDO:
						case SharedToolbox.Win32.EM.UNDO:						
							// Undo swaps the current text with the snapshot, and SetOutputToText
							// saves the current text as the new snapshot, so a second undo
							// restores the text again.
							SetOutputToText(_undo, true);							
							return;
						case SharedToolbox.Win32.WM.CUT:
							// Cut is a copy followed by a clear of the selection; a read-only box
							// only beeps.
							if (!this.ReadOnly && WmCopy()) 
							{
								if (!WmClear()) PlayBeep();
							}
							else
								PlayBeep();
							return;
						case SharedToolbox.Win32.WM.COPY:
							WmCopy();
							return;
						case SharedToolbox.Win32.WM.PASTE:
							if (!WmPaste()) PlayBeep();
							return;
						case SharedToolbox.Win32.WM.CLEAR:
							if (!WmClear()) PlayBeep();
							return;
						case 198: // EM_CANUNDO
							break;
					}
				}

				base.WndProc (ref m);
			}

			/// <summary>
			/// Returns true whether or not anything was selected, so a cut always proceeds to the
			/// clear step.
			/// </summary>
			private bool WmCopy()
			{
				string s = this.SelectedText;

				if (s.Length == 0) 
					SharedToolbox.SetClipboard(WinForms.DataFormats.Text, null);
				else
				{
					SharedToolbox.SetClipboard(WinForms.DataFormats.Text, s);
				}

				return true;
			}

			private bool WmPaste()
			{
				if (!this.ReadOnly)
				{
					string pasteText = SharedToolbox.GetClipboard(WinForms.DataFormats.Text) as string;

					if (pasteText != null && this.PasteInternal(pasteText))
					{
						// An undo after a paste then selects a span the length of the pasted text,
						// starting where the paste began.
						_undoLength = pasteText == null ? 0 : pasteText.Length;					
						return true;
					}
				}

				return false;
			}

			private bool WmClear()
			{
				if (!this.ReadOnly)
				{
					int start = this.SelectionStart;
					int length = this.SelectionLength;

					// Clearing behaves like the Delete key over the selection, or the single slot
					// at the caret.
					return Delete(WinForms.Keys.Delete, start, length, false);
				}
				else return false;
			}

			#endregion

			#region Undo members

			internal void ClearUndoList()
			{
				_undo = null;
			}

			private void SetOutputToText(string newOutput, bool select)
			{
				// Selection comes from the previous snapshot and is read before UndoCheckpoint
				// overwrites it; it is applied only when select is true, which is the undo path.
				int start = _undoStart;
				int length = _undoLength;
				
				UndoCheckpoint();					
				this.Text = newOutput;

				if (select)
				{
					this.SelectionStart = start;
					this.SelectionLength = length;
				}

				_edit.InvalidateControl();
			}

			private void UndoCheckpoint()
			{
				_undo = this.Text;
				_undoStart = this.SelectionStart;
				_undoLength = this.SelectionLength;
			}

			#endregion
		}

		#endregion

		#region private Enum

		/// <summary>
		/// Literal and Edit test only the mask kind. Available means an editable slot at or beyond
		/// the current text length (not yet filled), and Assigned means an editable slot inside the
		/// current text.
		/// </summary>
		private enum FindType
		{
			Literal, Edit, Available, Assigned
		}

		#endregion		

		#region Fields
		
		/// <summary>
		/// Composed background, created in OnPaintBackground when null and discarded in OnResize so
		/// it is rebuilt at the new size.
		/// </summary>
		private Bitmap _back = null;

		/// <summary>
		/// GDI pattern brush made from _back and returned for WM_CTLCOLOREDIT; it stays zero until
		/// the first background paint.
		/// </summary>
		private IntPtr _backBrush = IntPtr.Zero;

		/// <summary>
		/// Scratch buffer shared by every edit operation; created by the Mask setter the first time
		/// a mask is set.
		/// </summary>
		private StringBuilder _output = null;

		private EditTextBox _textBox = null;

		#endregion

		#region Constructor

		public PromptMaskedEdit()
		{
			_textBox = new EditTextBox(this);
			_textBox.Dock = WinForms.DockStyle.Fill;
			// The height follows the inner box's preferred height for its font, and SetBoundsCore
			// keeps it there.
			this.Height = _textBox.PreferredHeight;
						
			AttachTextBoxEvents();
			this.Controls.Add(_textBox);

			this.SetStyle(WinForms.ControlStyles.ResizeRedraw | WinForms.ControlStyles.SupportsTransparentBackColor | WinForms.ControlStyles.AllPaintingInWmPaint, true);

			this.BackColor = SystemColors.Window;
		}

		#endregion

		#region Overridden Properties
		
		/// <summary>
		/// Releases the cached bitmap and the GDI brush besides the base class's resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose (disposing);

			if (_back != null)
				_back.Dispose();

			SafeNativeMethods.DeleteObject(_backBrush);
		}

		public override Color BackColor
		{
			get
			{
				return base.BackColor;
			}
			set
			{
				// Empty maps to the window color. The value is not copied to the text box, whose
				// background comes from the pattern brush built from this control's painted
				// bitmap.
				if (value == Color.Empty) value = SystemColors.Window;
				base.BackColor = value;
			}
		}

		private void ResetBackColor()
		{
			this.BackColor = SystemColors.Window;
			_textBox.BackColor = Color.Empty;
		}

		/// <summary>
		/// ShouldSerializeX and ResetX pairs follow the WinForms designer convention and decide
		/// what is saved and what the property grid's reset does.
		/// </summary>
		private bool ShouldSerializeBackColor()
		{
			return this.BackColor != SystemColors.Window;
		}

		public override Color ForeColor
		{
			get
			{
				return base.ForeColor;
			}
			set
			{
				// Empty maps to the control-text color, and the value is mirrored to the inner box
				// so typed text uses it.
				if (value == Color.Empty) value = SystemColors.ControlText;
				base.ForeColor = value;
				_textBox.ForeColor = value;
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

		private Color _backFadeColor;

		[Category("Appearance")]
		[Description("The BackFadeColor value.")]
		[NotifyParentProperty(true)]
		public Color BackFadeColor
		{
			get { return _backFadeColor; }
			// A non-empty, non-transparent value is painted as a vertical gradient from
			// transparent to this color over the background.
			set { _backFadeColor = value; this.InvalidateControl(); }
		}

		private bool ShouldSerializeBackFadeColor()
		{
			return _backFadeColor != Color.Empty;
		}

		private void ResetBackFadeColor()
		{
			_backFadeColor = System.Drawing.Color.Empty;
			this.InvalidateControl();
		}

		[NotifyParentProperty(true)]
		[Category("Appearance")]
		[Description("The BorderStyle value.")]
		public WinForms.BorderStyle BorderStyle
		{
			get { return _textBox.BorderStyle; }
			set { _textBox.BorderStyle = value; this.InvalidateControl(); } 
		}

		private bool ShouldSerializeBorderStyle()
		{
			// Fixed3D is treated as the default border.
			return _textBox.BorderStyle != WinForms.BorderStyle.Fixed3D;
		}

		private void ResetBorderStyle()
		{
			_textBox.BorderStyle = WinForms.BorderStyle.Fixed3D;
			this.InvalidateControl();
		}

		protected override WinForms.CreateParams CreateParams
		{
			[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.UnmanagedCode)]
			get
			{
				WinForms.CreateParams result = base.CreateParams;

				result.ClassName = null;

				return result;
			}
		}

		public override System.Drawing.Font Font
		{
			get
			{
				return base.Font;
			}
			set
			{
				base.Font = value;
				_textBox.Font = value;
			}
		}

		public override string Text
		{
			get
			{
				// Always reads the inner box, so with a mask set the literals filled in during
				// editing are part of the value.
				return _textBox.Text;
			}
			set
			{
				if (value == null) value = "";

				if (_mask == null || _mask.Length == 0)
				{
					_textBox.Text = value;
				}
				else
				{
					// With a mask, the whole value is validated from position 0 and rebuilt with
					// literals. With mask "##-##", "1234" becomes "12-34" because '3' does not
					// match the '-' literal and moves to the next editable slot; "12-34" is
					// accepted as is.
					_output.Length = 0;
					_output.Append(value);

					if (value == null) value = "";

					int _loc;
					var validity = IsValidString(_output, value, 0, out _loc);

					// A value that cannot fit the mask throws instead of being truncated.
					if (!validity)
						throw new ArgumentOutOfRangeException("Text", value, null);

					SetText(_output, value, 0);
					_textBox.Text = _output.ToString();
					_textBox.SelectionLength = 0;
					// The caret is placed at the end and the custom undo snapshot is dropped, so
					// undo cannot return to the text from before the assignment.
					_textBox.SelectionStart = _textBox.Text.Length;
					this.InvalidateControl();
					_textBox.ClearUndoList();	
				}
			}
		}

		private string _prompt = null;

		[Category("Appearance")]
		public string Prompt
		{
			get { return _prompt; }
			// Drawn only while the text is empty and the inner box lacks focus.
			set { _prompt = value; this.InvalidateControl(); }
		}

		private Font _promptFont = null;

		[Category("Appearance")]
		public Font PromptFont
		{
			get
			{
				// Falls back in turn to the parent's font, the site's ambient font, and then the
				// control's own Font.
				Font font = _promptFont;

				if (font != null) return font;

				font = (Parent != null ? Parent.Font : null);

				if (font != null) return font;
			
				if (this.Site != null) 
				{
					WinForms.AmbientProperties ambient = this.Site.GetService(typeof(WinForms.AmbientProperties)) as WinForms.AmbientProperties;
				
					if (ambient != null && ambient.Font != null) return ambient.Font;
				}

				return this.Font;
			}
			set
			{
				_promptFont = value;
				this.InvalidateControl();
			}
		}

		private void ResetPromptFont()
		{
			_promptFont = null;
			this.InvalidateControl();
		}

		private bool ShouldSerializePromptFont()
		{
			return _promptFont != null;
		}

		private Color _promptColor = Color.Empty;
		
		[Category("Appearance")]
		[Description("The PromptColor value.")]
		public Color PromptColor
		{
			// Empty makes the painter draw the prompt in ForeColor at alpha 128.
			get { return _promptColor; }
			set { _promptColor = value; this.InvalidateControl(); }
		}

		private bool ShouldSerializePromptColor()
		{
			return _promptColor != Color.Empty;
		}

		private void ResetPromptColor()
		{
			_promptColor = System.Drawing.Color.Empty;
			this.InvalidateControl();
		}

		#region Masked Edit properties

		private string _mask = null;

		private string _displayMask = null;

		private MaskPosition[] _parsedMask = null;

		[Category("Appearance")]
		public string Mask
		{
			get { return _mask; }

			set
			{
				// A blank or whitespace-only mask counts as no mask.
				if (value != null && value.Trim().Length == 0) value = null;

				_mask = value;

				// ParseMask returns true for any non-empty string, so a non-null value here is
				// accepted; the buffer is allocated only once and keeps growing as needed.
				if
				(
					value != null && ParseMask(value)
				)
				{
					// reinitialize output object if only new mask is correct
					if (_output == null) _output = new StringBuilder(_parsedMask.Length);
				}
				else
				{
					// if mask is set to null or isn't correct 
					_parsedMask = null;
					// Clearing these makes the text box behave as a plain TextBox and stops the
					// mask tail from painting.
					_displayMask = null;
					_mask = null;
				}

				this.InvalidateControl();
			}
		}

		[Browsable(false)]
		public int MaskLength
		{
			get
			{
				// Without a parsed mask this reports int.MaxValue rather than 0.
				return _parsedMask == null ? int.MaxValue : _parsedMask.Length;
			}
		}

		private char _defaultPromptChar = 'X';

		[NotifyParentProperty(true)]
		[Description("The character to display to indicate a value is needed.")]
		[DefaultValue('X')]
		[Category("Appearance")]
		public char DefaultPromptCharacter
		{
			get
			{
				return _defaultPromptChar;
			}
			set
			{
				_defaultPromptChar = value;
				// Re-parsing rebuilds _displayMask with the new prompt character; an '&' inside
				// the mask still overrides it for later positions.
				if (_mask != null) ParseMask(_mask); 
				this.InvalidateControl();
			}
		}

		Color _maskColor = Color.Empty;

		[Category("Appearance")]
		[Description("The MaskColor value.")]
		public Color MaskColor
		{
			// Empty makes the painter blend the colors four parts BackColor to one part ForeColor:
			// a white back and black fore give 204 per channel.
			get { return _maskColor; }
			set { _maskColor = value; this.InvalidateControl(); }
		}

		private bool ShouldSerializeMaskColor()
		{
			return _maskColor != Color.Empty;
		}

		private void ResetMaskColor()
		{
			_maskColor = System.Drawing.Color.Empty;
			this.InvalidateControl();
		}

		bool _hideMaskOnleave = false;

		[Category("Behavior")]
		[DefaultValue(false)]
		public bool HideMaskOnLeave
		{
			// When true, the mask tail is painted only while the inner box has focus.
			get { return _hideMaskOnleave; }
			set { _hideMaskOnleave = value; this.InvalidateControl(); }
		}

		[Browsable(false)]
		public int SelectionStart
		{
			get
			{
				return _textBox.SelectionStart;
			}
			set
			{
				_textBox.SelectionStart = value;
			}
		}

		private bool ShouldSerializeSelectionStart()
		{
			return false;
		}

		[Browsable(false)]
		public int SelectionLength
		{
			get
			{
				return _textBox.SelectionLength;
			}
			set
			{
				_textBox.SelectionLength = value;
			}
		}

		private bool ShouldSerializeSelectionLength()
		{
			return false;
		}

		[Browsable(false)]
		public string SelectedText
		{
			get
			{
				return _textBox.SelectedText;
			}
			set
			{
				// With a mask, assigned text goes through PasteInternal, so it is validated and
				// shifted like a paste and rejected as a whole if it does not fit.
				if (_mask == null || _mask.Length == 0)
					_textBox.SelectedText = value;
				else
					_textBox.PasteInternal(value);

				// Both the base TextBox undo and the custom snapshot are cleared after a
				// programmatic change.
				_textBox.ClearUndo();
				_textBox.ClearUndoList();
			}
		}

		private bool ShouldSerializeSelectedText()
		{
			return false;
		}

		/// <summary>
		/// When true, IsValidChar accepts a space at every editable position, whatever that
		/// position's rule.
		/// </summary>
		private bool _allowSpace = false;

		[Category("Behavior")]
		[DefaultValue(false)]
		public bool ReadOnly
		{
			get
			{
				return _textBox.ReadOnly;
			}
			set
			{
				_textBox.ReadOnly = value;
				this.InvalidateControl();
			}
		}

		[DefaultValue(false)]
		[Category("Behavior")]
		[Description("Indicates if space characters are always accepted as valid characters.")]
		public bool AllowSpace
		{
			get { return _allowSpace; }
			set { _allowSpace = value; }
		}

		bool _beepOnError = true;

		[Category("Behavior")]
		[Description("Indicates if an audible alert should be played when an invalid operation is attempted.")]
		[DefaultValue(true)]
		public bool BeepOnError
		{
			get { return _beepOnError; }
			set { _beepOnError = value; }
		}

		[Category("Behavior")]
		public char PasswordChar
		{
			get
			{
				return _textBox.PasswordChar;
			}
			set
			{ 
				// Any non-zero password character also stops the mask tail from being painted.
				_textBox.PasswordChar = value; 
				this.InvalidateControl();
			}
		}

		private void ResetPasswordChar()
		{
			_textBox.PasswordChar = '\0';
			this.InvalidateControl();
		}

		private bool ShouldSerializePasswordChar()
		{
			return _textBox.PasswordChar != '\0';
		}

		[DefaultValue(false)]
		[Category("Behavior")]
		public bool UseSystemPasswordChar
		{
			get
			{
				return _textBox.UseSystemPasswordChar;
			}
			set
			{
				_textBox.UseSystemPasswordChar = value;
			}
		}

		[Category("Behavior")]
		[DefaultValue(WinForms.CharacterCasing.Normal)]
		public WinForms.CharacterCasing CharacterCasing
		{
			get
			{
				return _textBox.CharacterCasing;
			}
			set
			{
				_textBox.CharacterCasing = value;
			}
		}

		#endregion

		#endregion

		#region Overridden Methods

		[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.UnmanagedCode)]
		protected override void WndProc(ref WinForms.Message m)
		{
			switch (m.Msg)
			{
				// The child edit box asks its parent for a background brush. Returning the pattern
				// brush, with a transparent text background mode, makes the box paint over the
				// composed bitmap; before the first paint the brush is zero and default handling
				// applies.
				case SharedToolbox.Win32.WM.CTLCOLOREDIT:
					if (_backBrush != IntPtr.Zero)
					{
						SafeNativeMethods.SelectObject(m.WParam, _backBrush);
						SafeNativeMethods.SetBkMode(m.WParam, 1);									
						m.Result = _backBrush;					
						return;
					}
					break;
				case SharedToolbox.Win32.WM.SETFOCUS:
					// Focus set on the outer window is passed straight to the inner box.
					_textBox.Focus();
					m.Result = new IntPtr(1);
					return;			
			}

			base.WndProc (ref m);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);

			// The cached bitmap and brush match the old size, so both are dropped and rebuilt on
			// the next paint.
			if (_back != null) _back.Dispose();

			SafeNativeMethods.DeleteObject(_backBrush);
			_backBrush = IntPtr.Zero;
			
			_back = null;
		}

		protected override void OnGotFocus(EventArgs e)
		{
			// Forwards focus without calling the base handler.
			_textBox.Focus();
		}

		protected override void SetBoundsCore(int x, int y, int width, int height, WinForms.BoundsSpecified specified)
		{
			// Whatever height is requested, the control keeps the inner box's preferred height.
			height = _textBox.PreferredHeight;
			base.SetBoundsCore (x, y, width, height, specified);
		}

		public override string ToString()
		{
			return _textBox.ToString ();
		}

		protected override void OnPaintBackground(WinForms.PaintEventArgs pevent)
		{
			if (Width <= 0 || Height <= 0) return;

			// The bitmap is rebuilt only after OnResize has cleared it; otherwise the same one is
			// painted over.
			if (_back == null) _back = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
			
			int borderOffset = 0;

			// Offsets the prompt by the border width: 0 for Fixed3D and None, 1 for FixedSingle.
			if (_textBox.BorderStyle == WinForms.BorderStyle.Fixed3D)
			{
				borderOffset = 0;
			}
			else if (_textBox.BorderStyle == WinForms.BorderStyle.FixedSingle)
			{
				borderOffset = 1;
			}

			string s = _textBox.Text;

			using (Graphics g = Graphics.FromImage(_back))
			{
				StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
				sf.Trimming = StringTrimming.None;
				sf.FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;

				WinForms.PaintEventArgs pea = new WinForms.PaintEventArgs (g, ClientRectangle);
				
				// The base background is painted into the bitmap through a PaintEventArgs over the
				// bitmap's Graphics instead of the real surface.
				base.OnPaintBackground (pea);		

                if (_backFadeColor != Color.Transparent && _backFadeColor != Color.Empty)
                {
                    using (LinearGradientBrush fade = new LinearGradientBrush(ClientRectangle, Color.Transparent, _backFadeColor, -90f, true))
                    {
                        g.FillRectangle(fade, this.ClientRectangle);
                    }
                }

                // The prompt wins over the mask tail; it needs a non-empty prompt, empty text and
                // an unfocused box.
                if (_prompt != null && _prompt.Length > 0 && s.Length == 0 && !_textBox.Focused)
				{
					Color color = _promptColor;

					if (color == Color.Empty) 
						color = Color.FromArgb(128, this.ForeColor);

					using (Brush promptBrush = new SolidBrush(color))
					{
						g.DrawString(_prompt, this.PromptFont, promptBrush, borderOffset - 1, borderOffset + 1);
					}
				}
				else if (_mask != null && this.PasswordChar == '\0')
				{
					// The mask tail is drawn only while the text is shorter than the mask, and
					// only when focused unless HideMaskOnLeave is off.
					if (_textBox.Focused || !_hideMaskOnleave)
					{
						if (s.Length < _mask.Length)
						{
							IntPtr font = this.Font.ToHfont();
							IntPtr hdc = g.GetHdc();

							try
							{
								if (font != new IntPtr(-1) && hdc != new IntPtr(-1))
								{
									// Text origin inside the border: 1,1 for Fixed3D, 2,2 for
									// FixedSingle and 0,0 without a border.
									int x = 1;
									int y = 1;
									
									switch (this.BorderStyle)
									{
										case WinForms.BorderStyle.FixedSingle:
											y++;
											x++;
											break;
										case WinForms.BorderStyle.None:
											x = 0;
											y = 0;
											break;
									}

									// fill background with backgroud
																		 
									IntPtr hbmp = _back.GetHbitmap();
									// The bitmap's current content becomes a temporary pattern
									// brush and is filled over the whole DC, so the GDI text lands
									// on the same background.
									IntPtr b = SafeNativeMethods.CreatePatternBrush(hbmp);
									SafeNativeMethods.DeleteObject(hbmp);
									
									if (b != new IntPtr(-1))
									{
										// A 16-byte Win32 RECT of four ints; left and top stay
										// zero while right and bottom get Width and Height at
										// offsets 8 and 12.
										byte[] rect = new byte[16];
										Array.Copy(BitConverter.GetBytes(this.Width), 0, rect, 8, 4);
										Array.Copy(BitConverter.GetBytes(this.Height), 0, rect, 12, 4);
															
										SafeNativeMethods.FillRect(hdc, rect, b);
										SafeNativeMethods.DeleteObject(b);
									}

									// set text 
									
									Color maskedColor = _maskColor;

									if (maskedColor == Color.Empty)
									{
										Color back = this.BackColor;
										Color fore = this.ForeColor;

										maskedColor = Color.FromArgb
										(
											(back.R * 4 + fore.R) / 5,
											(back.G * 4 + fore.G) / 5,
											(back.B * 4 + fore.B) / 5
										);
									}

									// Win32 COLORREF packs red in the low byte, then green, then
									// blue.
									SafeNativeMethods.SetTextColor(hdc, (maskedColor.B << 16) | (maskedColor.G << 8) | maskedColor.R);
									IntPtr oldFont = SafeNativeMethods.SelectObject(hdc, font);
									SafeNativeMethods.SetBkMode(hdc, 1); // transperent
							
									byte[] size = new byte[8];
									// Measures the typed text in the control font so the tail
									// starts where the text ends.
									SafeNativeMethods.GetTextExtentPoint32(hdc, s, s.Length, size);
									int width = BitConverter.ToInt32(size, 0);
									
									// Draws the display mask from the current text length on. With
									// display "(XXX) XXX-XXXX" and text "(55", it draws "X)
									// XXX-XXXX" right after the typed characters.
									SafeNativeMethods.TextOut(hdc, width + x, y, _displayMask.Substring(s.Length), _displayMask.Length - s.Length);
	
									// free resources
									SafeNativeMethods.SelectObject(hdc, oldFont);
									SafeNativeMethods.DeleteObject(font);									
								}
							}
							finally
							{
								g.ReleaseHdc(hdc);
							}
						}
					}
				}
			}

			// The brush for WM_CTLCOLOREDIT is rebuilt from the finished bitmap on every
			// background paint, so the edit box picks up fade, prompt and mask changes.
			if (_backBrush != IntPtr.Zero) SafeNativeMethods.DeleteObject(_backBrush);

			IntPtr backBitmap = _back.GetHbitmap();
			_backBrush = SafeNativeMethods.CreatePatternBrush
			(
				backBitmap
			);
			SafeNativeMethods.DeleteObject(backBitmap);
			
			// Only now does the composed bitmap reach the real paint surface.
			pevent.Graphics.DrawImage(_back, 0, 0);
		}

		#endregion

		#region Mask Handling

		#region Masking members
		
		/// <summary>
		/// Inserts string to position and move the rest of the text to right
		/// </summary>
		private bool Insert(StringBuilder output, string text, int position, out int lastPosition)
		{
			// Positions outside the mask fail, and empty text succeeds without changing anything.
			if (text == null) throw new ArgumentNullException("text");

			lastPosition = position;

			if (position < 0 || position >= _parsedMask.Length)		
				return false;
			else if (text.Length == 0)	
				return true;
			
			// check if string is valid
			else if (!IsValidString(output, text, position, out lastPosition))
				return false;

			// e is the first editable slot at or after the insert point. needShift is true when
			// any filled editable slot lies between e and the end of the new text, meaning
			// existing characters must move right. t is the last filled editable slot.
			int e = FindEditPosition(output, position, true);
			bool needShift = FindEditPosition(output, e, lastPosition, true, FindType.Assigned) != -1;

			int t = FindEditPosition(output, 0, output.Length, false, FindType.Assigned);

			// Shifting is needed but the new text already ends at the last mask position, so there
			// is no room.
			if (needShift && lastPosition == _parsedMask.Length - 1)
			{
				lastPosition = _parsedMask.Length;
				return false;
			}

			// define correct mask position start shifting from
			int sourceStart = FindEditPosition(output, lastPosition + 1, true);

			// if string exists
			if (needShift)
			{
				// Dry run: e and the destination sourceStart step together over editable slots
				// until e reaches t, checking that every moved character fits its new slot.
				// Running out of slots fails before anything is written.
				while (true)
				{
					if (sourceStart == -1)
					{
						lastPosition = _parsedMask.Length;
						return false;
					}

					// check if shifting symbols are valid
					if (output.Length > e)
					{
						char c = output[e];

						if (!IsValidChar(ref c, sourceStart))
						{
							lastPosition = sourceStart;
							return false;
						}
					}

					if (e != t)
					{
						e = FindEditPosition(output, e + 1, true);
						sourceStart = FindEditPosition(output, sourceStart + 1, true);
					}
					else break;
				}
			}

			// if string exists then shift to right
			if (needShift)
			{
				// Copies from the rightmost filled slot backwards so nothing is overwritten before
				// it moves. With mask "#####" and text "123", inserting "9" at 1 moves '3' to 3
				// and '2' to 2, and SetText then gives "1923".
				while (e >= position)
				{
					if (!_parsedMask[e].IsLiteral && output.Length > e) SetChar(output, output[e], sourceStart);

					sourceStart = FindEditPosition(output, 0, sourceStart - 1, false, FindType.Edit);
					e = FindEditPosition(output, 0, e - 1, false, FindType.Edit);
				}
			}

			// place text
			this.SetText(output, text, position);

			return true;
		}

		/// <summary>
		/// Replaces string with another from start position to end. If string to replace longer of shorther then move string to right or left.
		/// </summary>
		private bool Replace(StringBuilder output, string text, int start, int end, out int lastPosition)
		{
			// Replace works on inclusive ranges; text is written from start after the rest is
			// shifted to fit.
			if (output == null) throw new ArgumentNullException("output");
			if (text == null) throw new ArgumentNullException("text");
			
			// replace to the end of string
			if (end == -1)
			{
				// Overwrite mode: the text is validated and written over the existing characters
				// with no shifting.
				if (!IsValidString(output, text, start, out lastPosition))
				{
					return false;
				}

				SetText(output, text, start);
				
				return true;
			}


			lastPosition = start;

			// ensure calling parameters are valid
			if (end > _parsedMask.Length)
			{
				lastPosition = end;
				return false;
			}
			else if (start < 0 || start > end) return false;
			else if (text.Length == 0) return Remove(output, start, end, out lastPosition, false);	// if replace string is empty just remove symbols
			// check if string is valid
			else if (!IsValidString(output, text, start, out lastPosition)) return false;
					
			// New text shorter than the range: the unused tail of the range is removed, pulling
			// later characters left. With mask "#####", replacing positions 1 to 3 of "12345" with
			// "9" gives "195".
			if (lastPosition < end)
			{
				int removedPosition;

				if (!Remove(output, lastPosition + 1, end, out removedPosition, false))
				{
					lastPosition = removedPosition;
					return false;
				}
			}
			else if (lastPosition > end)
			{
				// New text longer than the range: characters after end move right by the overflow.
				// The first loop checks that each fits its destination, and the second copies from
				// the right, like Insert.
				int t = FindEditPosition(output, 0, output.Length, false, FindType.Assigned);

				int position = lastPosition + 1;
				int sourceStart = end + 1;
						
				// find position from where string is shifting
				while (t != -1 && output.Length > sourceStart)
				{
					// find masked editable postion that first after the end position
					sourceStart = FindEditPosition(output, sourceStart, true);

					// find first editable place after inserting buffer
					position = FindEditPosition(output, position, true);

					// if no description fo edit positions left exit loop
					if (position == -1) break;

					// check if symbols to shift are valid
					char c = output[sourceStart];
						
					if (!IsValidChar(ref c, position))
					{
						lastPosition = position;
						return false;
					}

					// if last used poisition of buffer was reached
					if (sourceStart == t) break;

					sourceStart++;
					position++;
				}

				// shift string to the right that away from the end position 
				while (t > -1 && position > lastPosition)
				{
					if (output.Length > sourceStart) SetChar(output, output[sourceStart], position);
					
					sourceStart = FindEditPosition(output, 0, sourceStart - 1, false, FindType.Edit);
					position = FindEditPosition(output, 0, position - 1, false, FindType.Edit);
				}
			}

			SetText(output, text, start);

			return true;
		}


		/// <summary>
		/// Removes string from the output and shift the rest of string to left from end to start. 
		/// The string is retains it's length.
		/// </summary>
		private bool Remove(StringBuilder output, int start, int end, out int lastPosition, bool testOnly)
		{
			// Remove shifts the editable characters after the range left over it, skipping
			// literals, and shortens the text. With testOnly it stops after checking that every
			// shifted character fits.
			if (output == null) throw new ArgumentNullException("output");
			
			lastPosition = start;

			// if end exceeds maximum allowed location return false and indicate lastPostion as end position
			if (end > _parsedMask.Length)
			{
				lastPosition = end;

				return false;
			}
			// if start location is negative or exceeds end location return false
			else if (start < 0 || start > end) return false;

			// find symbol's position from where deleting is actually needed
			int t = FindEditPosition(output, 0, output.Length, false, FindType.Assigned);
			// i is the first editable slot inside the range and t the last filled editable slot in
			// the text.
			int i = FindEditPosition(output, start, end, true, FindType.Edit);

			// No filled editable slot lies after the range, so characters are removed from start
			// instead of shifting.
			if (i == -1 || i >= t)
			{
				if (output.Length > start)
				{
					output.Remove(start, Math.Min(end, output.Length - start));
					SetText(output,  output.ToString(start, output.Length - start), start);
					lastPosition = FindEditPosition(output, end, true);
				}
				return true;
			}

			// From here, sourceStart (the first editable slot after end) and i move together,
			// reading from sourceStart and writing to i.
			if (end <= t)
			{
				// find point from where all symbols are shifted
				int sourceStart = FindEditPosition(output, end + 1, true);
				
				// check if all shifting symbols are valid
				int source = sourceStart; // hold sourceStart value
				start = i;

				// Validates every move before writing anything, so a failure leaves _output
				// unchanged.
				while (sourceStart >= 0)
				{
					// make sure work with defined position only
					if (output.Length > sourceStart)
					{
						char c = output[sourceStart];

						if (!IsValidChar(ref c, i))
						{
							lastPosition = i;
							return false;
						}
					}

					if (sourceStart != t)
					{
						sourceStart = FindEditPosition(output, sourceStart + 1, true);
						i = FindEditPosition(output, i + 1, true);
					}
					else break;
				}

				if (testOnly) return true;

				sourceStart = source;
				i = start;

				// remove string and shift to the left 
				while (sourceStart >= 0 && output.Length > sourceStart)
				{
					// Second pass performs the same moves checked above.
					SetChar(output, output[sourceStart], i);

					if (sourceStart != t)
					{
						sourceStart = FindEditPosition(output, sourceStart + 1, true);
						i = FindEditPosition(output, i + 1, true);
					}
					else break;
				}

				// check if all the remaning symbols are literals.
				// if end is the last position then don't move cursor to the right 
				// otherwise move cursor to next position
				if (end != t) 
					start = i + 1;

				// Cuts the text so it ends just after the last moved character.
				output.Length = (Math.Min(t, start));

				lastPosition = output.Length;
			}

			// When the range extends past the last filled slot, the text simply ends at start.
			if (start <= end)
				output.Length = Math.Min(output.Length, start);		

			return true;
		}

		/// <summary>
		/// Writes text from position, filling each literal the character does not match. With mask
		/// "##-##", writing "1234" at 0 puts '-' at 2 and gives "12-34".
		/// </summary>
		private void SetText(StringBuilder output, string text, int position)
		{
			foreach (char c in text)
			{
				char result = c;
			
				if (!IsValidChar(ref result, position))
				{
					// The character fits no literal here, so literals up to the next editable slot
					// are written first, then the character goes there. The second IsValidChar
					// call only applies that slot's casing; its result is not checked.
					int lastPosition = FindEditPosition(output, position, true);

					while (position < lastPosition)
					{
						if (output.Length > position)
							output[position] = _parsedMask[position].Char;
						else
							output.Append(_parsedMask[position].Char);
						position++;
					}

					// test another time to reposition curret char
					IsValidChar(ref result, position);
				}
				
				if (output.Length > position)
				{
					output[position] = result;
				}
				else
				{
					output.Append(result);
				}

				position++;
			}
		}

		/// <summary>
		/// Places one shifted character, applying the slot's casing. When position lies beyond the
		/// text end, the gap is padded with the mask's literals and with spaces at editable slots.
		/// </summary>
		private void SetChar(StringBuilder output, char c, int position)
		{
			// if position's inside string then replace character
			if (output.Length > position)
			{
				IsValidChar(ref c, position);

				output[position] = c;
			}
			// if position is next after last then try append character
			else 
			{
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
		}

		/// <summary>
		/// Scans the inclusive range from start when direction is true, else from end. A -1 bound
		/// returns -1 so failed searches can be chained, and end is clamped to the last mask index.
		/// A null output measures the text box's text instead.
		/// </summary>
		private int FindEditPosition(StringBuilder output, int start, int end, bool direction, FindType findType)
		{
			if (start == -1 || end == -1) return -1;

			if (end >= _parsedMask.Length) end = _parsedMask.Length - 1;

			if (start > end) return -1;
			
			int position = direction ? start : end;

			do
			{
				switch (findType)
				{
					case FindType.Literal:
						if (_parsedMask[position].IsLiteral)
							return position;
						break;
					case FindType.Edit:
						if (!_parsedMask[position].IsLiteral)
							return position;
						break;
					case FindType.Available:
						if (!_parsedMask[position].IsLiteral && (output == null ? _textBox.Text.Length : output.Length) <= position)
							return position;
						break;
					case FindType.Assigned:
						// find first masked edit place that has a new value
						if (!_parsedMask[position].IsLiteral && (output == null ? _textBox.Text.Length : output.Length) > position)
							return position;
						break;
				}

				if (direction)
					position++;
				else 
					position--;

			} while (position >= start && position <= end);

			return -1;
		}

		/// <summary>
		/// Searches forward or backward between start and the mask end for an editable slot; with
		/// mask "(###)" and start 0 it returns 1.
		/// </summary>
		public int FindEditPosition(StringBuilder output, int start, bool direction)
		{
			return FindEditPosition(output, start, _parsedMask.Length, direction, FindType.Edit);
		}

		/// <summary>
		/// Mask codes: X and x for letters or digits (X upper-cases), ? and * for any character (?
		/// upper-cases), # for digits, '.' for digits or sign and point characters, '&amp;c' to set
		/// the prompt shown for later positions, and '\c' for a literal c. Every other character
		/// becomes a literal unless ParseMaskCharacter supplies a validator. "(###) ###-####"
		/// yields 14 positions and the display "(XXX) XXX-XXXX".
		/// </summary>
		private bool ParseMask(string characterMask)
		{
			if (characterMask == null || characterMask.Length == 0) return false;

			ArrayList maskBuffer = new ArrayList();

			StringBuilder displayBuffer = new StringBuilder(characterMask.Length);
			
			char promptChar = _defaultPromptChar;

			// parse provided mask
			for (int i = 0; i < characterMask.Length; i++)
			{
				char c = characterMask[i];

				bool putPromptChar = true;

				switch (c)
				{
					case '&':
						// '&' consumes the next character as the prompt and adds no position, so
						// "&_###" displays "___".
						i++;
						if (i < characterMask.Length) promptChar = characterMask[i];
						putPromptChar = false;
						break;
					case '\\':
						i++;
						if (i < characterMask.Length) 
						{
							maskBuffer.Add(new MaskPosition(characterMask[i], true, WinForms.CharacterCasing.Normal));
							displayBuffer.Append(characterMask[i]);
						}
						putPromptChar = false;
						break;
					case 'X':
						maskBuffer.Add(new MaskPosition(c, false, WinForms.CharacterCasing.Upper, AnyLetterOrDigitDelegate));
						break;
					case 'x':
						maskBuffer.Add(new MaskPosition(c, false, WinForms.CharacterCasing.Normal, AnyLetterOrDigitDelegate));
						break;
					case '?':
						maskBuffer.Add(new MaskPosition(c, false, WinForms.CharacterCasing.Upper, AnyCharacterDelegate));
						break;
					case '*':
						maskBuffer.Add(new MaskPosition(c, false, WinForms.CharacterCasing.Normal, AnyCharacterDelegate));
						break;
					case '#':
						maskBuffer.Add(new MaskPosition(c, false, WinForms.CharacterCasing.Normal, AnyDigitDelegate));
						break;
                    case '.':
                        maskBuffer.Add(new MaskPosition(c, false, WinForms.CharacterCasing.Normal, AnyDigitOrNumberCharacterDelegate));
                        break;
					default:
						IsValidCharDelegate checkMethod = ParseMaskCharacter(c, i);

						if (checkMethod != null)
						{
							maskBuffer.Add(new MaskPosition(c, false, Char.IsUpper(c) ? WinForms.CharacterCasing.Upper : WinForms.CharacterCasing.Normal, checkMethod));
						}
						else
						{
							maskBuffer.Add(new MaskPosition(c, true, WinForms.CharacterCasing.Normal));
							displayBuffer.Append(c);
							putPromptChar = false;
						}

						break;
				}

				if (putPromptChar) displayBuffer.Append(promptChar);
			}

			// fill up class variables
			_parsedMask = maskBuffer.ToArray(typeof(MaskPosition)) as MaskPosition[];
			_displayMask = displayBuffer.ToString();

			return true;
		}

		/// <summary>
		/// Extension hook for extra mask codes; returning null, as it does here, makes the
		/// character a literal.
		/// </summary>
		internal virtual IsValidCharDelegate ParseMaskCharacter(char c, int position)
		{
			return null;
		}
		
		/// <summary>
		/// Positions past the mask fail. Literals match without regard to case and are rewritten to
		/// the mask's case: literal 'A' accepts 'a' as 'A', and '-' matches only itself.
		/// </summary>
		protected bool IsValidChar(ref char value, int position)
		{
			if (position < _parsedMask.Length)
			{
				MaskPosition item = _parsedMask[position];
						
				if (item.IsLiteral)
				{
					char c;

					if (Char.IsUpper(item.Char))
					{
						c = Char.ToUpper(value);

						if (c == item.Char)
						{					
							value = c;
							return true;
						}
					}
					else
					{
						c = Char.ToLower(value);

						if (c == item.Char)
						{						
							value = c;
							return true;
						}
					}
					
					return false;
				}

				// AllowSpace comes before the per-position rule.
				if (_allowSpace && value == ' ') return true;

				// if custom check method is defined 
				if (item.CheckMethod != null) return item.CheckMethod.Invoke(ref value, item.Casing);
#pragma warning disable 0612

				// return default match rule: char in current position mist be the same as it's identifier
				return item.Char == value;
#pragma warning restore 0612
			}

			return false;
		}

		/// <summary>
		/// Walks the text from position. A character that does not match a literal skips to the
		/// next editable slot. lastPosition ends at the index where the last character lands:
		/// "1234" at 0 with mask "##-##" ends at 4. For empty text it stays at position.
		/// </summary>
		public bool IsValidString(StringBuilder output, string text, int position, out int lastPosition)
		{
			// init positioin indicator
			lastPosition = position;
			
			if (text != null && text.Length > 0)
			{
				foreach (char chr in text)
				{				
					if (lastPosition >= _parsedMask.Length) return false;

					char c = chr;

					// if char is literal then
					if (IsLiteral(lastPosition) && !IsValidChar(ref c, lastPosition))
					{
						// add a little space if needed
						if (output == null)
						{
							// The temporary buffer only gives FindEditPosition an output to
							// search.
							output = new StringBuilder(position);
							output.Append(' ', position); // place a few spaces to set correct string position
							output.Append(text);
						}

						// A literal was skipped: the character is tested at the next editable
						// slot; if none remains, lastPosition is set to the mask length and
						// validation fails.
						lastPosition = FindEditPosition(output, lastPosition, true);

						if (lastPosition == -1)
						{
							lastPosition = _parsedMask.Length;
							return false;
						}
					}

					// validate
					if (!IsValidChar(ref c, lastPosition)) return false;
							
					// moves index
					lastPosition++;
				}

				// increment/decrement position indicator to match it with string length 
				lastPosition--;
			}	
			
			return true;
		}

		protected bool IsLiteral(int position)
		{
			// Positions past the mask count as not literal.
			if (position < _parsedMask.Length)
			{		
				return _parsedMask[position].IsLiteral;
			}
			else
				return false;
		}

		#endregion
		#endregion

		#region Size and Style Handling

		private void AttachTextBoxEvents()
		{
			_textBox.Resize += new EventHandler(_textBox_Resize);
		}

		private void _textBox_Resize(object sender, EventArgs e)
		{		
			// The outer control takes the inner box's size, for example after a font change alters
			// its preferred height.
			this.Size = _textBox.Size;
			this.InvalidateControl();		
		}

		private void InvalidateControl()
		{			
			// Both are invalidated because the box's background comes from the outer control's
			// painted bitmap through the pattern brush.
			this.Invalidate();
			_textBox.Invalidate();
		}

		#endregion

		#endregion

		#endregion
	}
}

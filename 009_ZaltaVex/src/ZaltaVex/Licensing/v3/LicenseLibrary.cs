/*
 * Cross-fades between two bitmaps in a WinForms control, holds drop-shadow settings that
 * round-trip through compact XML, carries license event data, and builds trees of validation
 * records that a typed collection renders as indented text. The fade control keeps both bitmaps
 * and an off-screen buffer between timer ticks. StartFade sets the images and the per-tick step,
 * each tick lowers the opacity and repaints, and Stop releases the images once the opacity falls
 * below zero. A validation record looks up its message by error code and may attach detail
 * sub-records. When a record's own severity is unset, it takes the highest severity of its
 * sub-records, and MakeReadOnly freezes a whole tree.
 */
using SyncState = ZaltaVex.Licensing.v3.LicenseSaveType;
using LicenseContext2 = ZaltaVex.Licensing.v3.SecureLicenseContext;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    #region ImageFadeControl (class)

    /// <summary>
    /// The control is created hidden and is shown only while a fade or a kept final frame is
    /// displayed. It takes ownership of the bitmaps passed to StartFade and disposes them when they
    /// are replaced, when the fade stops, or when the control is disposed.
    /// </summary>
    public sealed class ImageFadeControl : System.Windows.Forms.Control
    {
        /// <summary>
        /// When true, Stop leaves the control visible showing the last composited frame from
        /// _buffer and does not raise Finished.
        /// </summary>
        private bool _showFinalAtEnd = false;
        /// <summary>
        /// Handle returned by Toolbox.BoostThreadPriority while a fade runs; Stop clears it and
        /// disposes it.
        /// </summary>
        private System.IDisposable _priorityScope;

        //--------------delegates and events
        private delegate void StartFadeCallback(Bitmap from, Bitmap to, int duration);
        /// <summary>
        /// Raised when a fade ends without keeping a final frame.
        /// </summary>
        public event EventHandler Finished;
        private void OnFinished(System.EventArgs e)
        {
            if (Finished != null)
                Finished.Invoke(this, e);
        }
        //-------------fields
        private Bitmap _fromImage, _toImage;
        /// <summary>
        /// Identity 5x5 color matrix; only the alpha scale entry at [3,3] is changed per frame, so
        /// colors pass through unaltered.
        /// </summary>
        private float[][] _identityMatrix = new float[][]{
			new float[]{1, 0, 0, 0, 0},
			new float[]{0, 1, 0, 0, 0},
			new float[]{0, 0, 1, 0, 0},
			new float[]{0, 0, 0, 1, 0},
			new float[]{0, 0, 0, 0, 1}
		};
        /// <summary>
        /// Alpha applied to the "from" image; it starts at 1 and is lowered by _step on each tick.
        /// </summary>
        private float _opacity;
        /// <summary>
        /// Amount subtracted from _opacity per tick, chosen in StartFade so the fade lasts roughly
        /// the requested duration.
        /// </summary>
        private float _step;
        private Timer _timer;
        private System.Drawing.Imaging.ColorMatrix _colorMatrix;
        private System.Drawing.Imaging.ImageAttributes _imageAttributes;
        /// <summary>
        /// Destination rectangle sized to the "from" bitmap; both images are drawn into it.
        /// </summary>
        private System.Drawing.Rectangle _bounds;
        /// <summary>
        /// Off-screen 24-bit composite sized to the control. It is reused across frames, dropped on
        /// resize, and kept after Stop so a final frame can still be painted.
        /// </summary>
        private Bitmap _buffer;
        //-----------public
        public ImageFadeControl() : base()
        {
            Visible = false;
            // Opaque plus AllPaintingInWmPaint skips background erasing, because OnPaint covers
            // the area itself, which avoids flicker between frames.
            SetStyle(ControlStyles.UserPaint |
                ControlStyles.Opaque |
                ControlStyles.AllPaintingInWmPaint, true);

            // A Windows Forms timer raises Tick on the UI thread, so opacity changes and repaints
            // happen there.
            _timer = new System.Windows.Forms.Timer();
            _timer.Tick += new System.EventHandler(OnTimerTick);

            _colorMatrix = new ColorMatrix(_identityMatrix);
            _imageAttributes = new System.Drawing.Imaging.ImageAttributes();
        }
        /// <summary>
        /// Releases the images, the attributes object, the buffer and the timer whatever the
        /// disposing flag is.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            bool b = disposing;
            base.Dispose(b);

            this.ReleaseImages();

            ImageAttributes a = _imageAttributes;
            if (a != null)
            {
                _imageAttributes.Dispose();
                _imageAttributes = null;
            }
            if ((this._buffer != null))
            {
                this._buffer.Dispose();
                this._buffer = null;
            }

            _timer.Stop();
            _timer.Dispose();
        }
        
        /// <summary>
        /// Disposes both held bitmaps and clears the references, so later paints fall back to the
        /// kept buffer.
        /// </summary>
        private void ReleaseImages()
        {
            Bitmap b = _fromImage;
            if ((b != null))
            {
                _fromImage.Dispose();
            }
            if ((_toImage != null))
            {
                _toImage.Dispose();
            }
            _fromImage = null;
            _toImage = null;
        }
        /// <summary>
        /// True while the timer runs, that is, from a StartFade with a target image until Stop.
        /// </summary>
        public bool IsFading { get { return this._timer.Enabled; } }
        /// <summary>
        /// Replaces the held images and resets opacity so "from" is fully shown. With a target
        /// image it starts the timer; without one, the "from" image is shown statically. Calls from
        /// other threads are re-posted to the UI thread.
        /// </summary>
        public void StartFade(Bitmap from, Bitmap to, int duration, bool showFinalAtEnd)
        {
            Check.NotNull(from, "from");

            if (InvokeRequired)
            {
                // The marshalled call passes all four arguments to this overload.
                BeginInvoke((System.Windows.Forms.MethodInvoker)delegate { StartFade(from, to, duration, showFinalAtEnd); });
                return;
            }

            // Old bitmaps are disposed unless they are passed in again as either argument, so a
            // caller can reuse the current image as the new start frame.
            if ((_fromImage != null) && (_fromImage != from) && (_fromImage != to))
                _fromImage.Dispose();
            if ((_toImage != null) && (_toImage != to) && (_toImage != from))
                _toImage.Dispose();
            _fromImage = from;
            _toImage = to;
            _opacity = 1F;

            if (_toImage != null)
            {
                // Thread priority is raised for the fade and restored when Stop disposes the
                // scope.
                _priorityScope = Toolbox.BoostThreadPriority(System.Threading.ThreadPriority.Highest);
                _bounds = new System.Drawing.Rectangle(0, 0, from.Width, from.Height);

                // Timing example: duration 1000 gives d = 20, so 50 ticks of 20 ms each with step
                // 0.02 fade over about 1000 ms.
                int d = duration / 50;
                // Durations below 150 ms use a fixed 5 ms interval instead. For example, duration
                // 100 gives step 0.05, which is 20 ticks of 5 ms. Duration 0 gives an infinite
                // float step, so the first tick ends the fade.
                if (d <= 2)
                {
                    _timer.Interval = 5;
                    _step = 5F / duration;
                }
                else
                {
                    _step = 0.02F;
                    _timer.Interval = d;
                }
                this._timer.Start();
            }
            else if (_fromImage == null)
            {
                Hide();
                OnFinished(EventArgs.Empty);
            }

            // Read by Stop to decide whether to keep the last frame on screen.
            _showFinalAtEnd = showFinalAtEnd;

            // Invalidating, showing and bringing the control to the front makes the first frame
            // appear above sibling controls at once.
            Invalidate();
            Show();
            this.BringToFront();
        }
        /// <summary>
        /// Overload that hides the control and raises Finished when the fade ends.
        /// </summary>
        public void StartFade(Bitmap from, Bitmap to, int duration) { StartFade(from, to, duration, false); }

        /// <summary>
        /// Ends the fade by restoring thread priority, stopping the timer and disposing both
        /// bitmaps. Unless a final frame was requested, it hides the control and raises Finished.
        /// The flag is reset either way, so a later Stop hides the control.
        /// </summary>
        public void Stop()
        {
            if (InvokeRequired)
            {
                BeginInvoke((System.Windows.Forms.MethodInvoker)this.Stop);
                return;
            }

            // The field is cleared before disposal, so a repeated Stop does not dispose the scope
            // twice.
            System.IDisposable a = _priorityScope;
            _priorityScope = null;
            if (a != null)
                a.Dispose();
            Timer b = _timer;
            b.Stop();
            this.ReleaseImages();
            if (!_showFinalAtEnd)
            {
                Hide();
                OnFinished(EventArgs.Empty);
            }

            _showFinalAtEnd = false;
        }
        /// <summary>
        /// With no images it paints the kept buffer, or the base paint if there is none. With only
        /// a "from" image it draws that image directly. With both images it composites them into
        /// the buffer, then copies the buffer to the screen.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if ((_fromImage == null))
            {
                if ((_buffer != null))
                    e.Graphics.DrawImage(_buffer, 0, 0);
                else
                    base.OnPaint(e);
            }
            else if ((_toImage == null))
                e.Graphics.DrawImage(_fromImage, 0, 0);
            else
            {
                if ((_buffer == null))
                {
                    // The buffer is allocated lazily at the current control size; OnResize
                    // discards it so the next frame re-creates it.
                    _buffer = new System.Drawing.Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                }

                Graphics g = System.Drawing.Graphics.FromImage(_buffer);
                try
                {
                    // "to" is drawn fully opaque first, then "from" on top with alpha _opacity. As
                    // _opacity drops from 1 toward 0, the result moves from the "from" image to
                    // the "to" image.
                    g.DrawImage(_toImage, _bounds, 0, 0, _toImage.Width, _toImage.Height, System.Drawing.GraphicsUnit.Pixel);

                    // Entry [3,3] scales alpha; for example, 0.4 draws "from" at 40 percent over
                    // "to".
                    _colorMatrix[3, 3] = _opacity;
                    // The matrix is set again every frame, because changing _colorMatrix alone
                    // does not update the attributes object.
                    _imageAttributes.ClearColorMatrix();
                    _imageAttributes.SetColorMatrix(_colorMatrix, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
                    g.DrawImage(_fromImage, _bounds, 0, 0, _toImage.Width, _toImage.Height, System.Drawing.GraphicsUnit.Pixel, _imageAttributes);
                }
                finally
                {
                    if (g != null)
                        g.Dispose();
                }

                // The finished buffer is drawn in one call, so partly drawn frames never reach the
                // screen.
                e.Graphics.DrawImage(_buffer, 0, 0);
            }
        }
        /// <summary>
        /// The buffer matches the old size, so it is discarded and rebuilt on the next composite
        /// paint.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (_buffer != null)
                _buffer.Dispose();
            _buffer = null;
        }
        /// <summary>
        /// Lowers the opacity by one step and repaints while it stays positive; once it drops below
        /// zero, the fade is stopped.
        /// </summary>
        private void OnTimerTick(object o, EventArgs e)
        {
            if (InvokeRequired)
            {
                this.BeginInvoke(new System.EventHandler(this.OnTimerTick), o, e);
                return;
            }

            this._opacity = _opacity - _step;

            if ((_opacity > 0F))
                Invalidate(false);
            else if ((_opacity < 0F))
            {
                Stop();
            }
        }
    }

    #endregion

    #region DropShadow (class)

            /// <summary>
            /// Shadow appearance settings shown as an expandable property in designers. Every
            /// property setter raises Changed so an owner can redraw.
            /// </summary>
            [Serializable, TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class DropShadow
    {


        public event EventHandler Changed;
    private void OnChanged(EventArgs e)
    {
        if (Changed != null)
            Changed(this, e);
    }






        private bool _visible;
        private int _offsetY;
        private int _offsetX;
        private Color _color;
        private int _opacity;
        private int _size;




                /// <summary>
                /// Starts from the defaults: visible, offset 1,1, black, opacity 64, blur size 3.
                /// </summary>
                public DropShadow() { this.SetDefaults(); }

                /// <summary>
                /// Copies through the property setters, so Changed fires once per property and
                /// Opacity is range checked.
                /// </summary>
                public DropShadow(DropShadow from)
                {
                        OffsetX = from.OffsetX;
                        Color = from.Color;
                        OffsetY = from.OffsetY;
                        Opacity = from.Opacity;
                        Size = from.Size;
                        Visible = from.Visible;
                }



                [DefaultValue(true), NotifyParentProperty(true), Description("Indicates if the drop shadow is visible.")]
        public bool Visible
        {
            get { return _visible; }
            set { _visible = value; OnChanged(EventArgs.Empty); }
        }
                [DefaultValue(1), NotifyParentProperty(true), Category("Appearance"), Description("Offset in the Y direction to move the shadow from the original object.")]
        public int OffsetY
        {
            get { return _offsetY; }
            set { _offsetY = value; OnChanged(EventArgs.Empty); }
        }
                [DefaultValue(1), NotifyParentProperty(true), Category("Appearance"), Description("Offset in the X direction to move the shadow from the original object.")]
        public int OffsetX
        {
            get { return _offsetX; }
            set { _offsetX = value; OnChanged(EventArgs.Empty); }
        }
                [DefaultValue(typeof(Color), "Black"), NotifyParentProperty(true), Category("Appearance"), Description("Color of the shadow.")]
        public Color Color
        {
            get { return _color; }
            set { _color = value; OnChanged(EventArgs.Empty); }
        }
                /// <summary>
                /// Alpha of the shadow, limited to 0 through 255; values outside that range throw.
                /// </summary>
                [DefaultValue(64), Category("Appearance"), Description("The opacity of the shadow from 0 - 255."), NotifyParentProperty(true)]
        public int Opacity
        {
            get { return _opacity; }
            set
            {
                if ((value < 0) || (value > 255))
                    throw new ArgumentOutOfRangeException("value");
                _opacity = value;
                OnChanged(EventArgs.Empty);
            }
        }
                [DefaultValue(3), Category("Appearance"), NotifyParentProperty(true), Description("The size of the blur applied to the shadow.")]
        public int Size
        {
            get { return _size; }
            set { _size = value; OnChanged(EventArgs.Empty); }
        }



        /// <summary>
        /// Returns empty text as the object's display string.
        /// </summary>
        public override string ToString() { return ""; }




        /// <summary>
        /// Writes a Shadow element with short attribute names and emits each attribute only when
        /// its value differs from the default.
        /// </summary>
        public bool WriteXml(XmlWriter writer, SyncState o)
        {
            Check.NotNull(writer, "writer");
            if (!IsDefault())
                return true;
            writer.WriteStartElement("Shadow");
            if ((_offsetX != 1))
                writer.WriteAttributeString("ox", XmlConvert.ToString(_offsetX));
            if ((_offsetY != 1))
                writer.WriteAttributeString("oy", XmlConvert.ToString(_offsetY));
            // Colors are written in HTML form by ImageEffects.ColorToHtml and read back by
            // ImageEffects.ParseHexColor.
            if ((_color != Color.Black))
                writer.WriteAttributeString("c", ImageEffects.ColorToHtml(_color));
            if ((_opacity != 64))
                writer.WriteAttributeString("o", XmlConvert.ToString(_opacity));
            if ((_size != 3))
                writer.WriteAttributeString("s", XmlConvert.ToString(_size));
            if ((_visible != true))
                writer.WriteAttributeString("v", XmlConvert.ToString(_visible));
            writer.WriteEndElement();
            return true;
        }

        /// <summary>
        /// Returns false without reading if the reader is not on a Shadow element. Each missing
        /// attribute restores that field's default, so reading overwrites the whole state. Fields
        /// are set directly, so Changed is not raised and the Opacity range check does not apply.
        /// </summary>
        public bool ReadXml(XmlReader reader)
        {
            Check.NotNull(reader, "reader");
            if (reader.Name != "Shadow")
                return false;
            string att = reader.GetAttribute("ox");
            if ((att != null))
                _offsetX = Toolbox.FastParseInt32(att);
            else
                _offsetX = 1;
            att = reader.GetAttribute("oy");
            if ((att != null))
                _offsetY = Toolbox.FastParseInt32(att);
            else
                _offsetY = 1;
            att = reader.GetAttribute("c");
            if ((att != null))
                _color = ImageEffects.ParseHexColor(att);
            else
                _color = Color.Black;
            att = reader.GetAttribute("o");
            if ((att != null))
                _opacity = Toolbox.FastParseInt32(att);
            else
                _opacity = 64;
            att = reader.GetAttribute("s");
            if ((att != null))
                _size = Toolbox.FastParseInt32(att);
            else
                _size = 3;
            // Visible is false only for the exact text "false", which is what XmlConvert writes
            // for false; any other value, or no attribute, means visible.
            _visible = reader.GetAttribute("v") != "false";
            return true;
        }

        public bool IsDefault()
        {
            return ((this._offsetY != 1) ||
                (this._offsetX != 1) ||
                (this._color != Color.Black) ||
                (this._opacity != 64) ||
                (this._size != 3) ||
                (!this._visible));
        }

        /// <summary>
        /// Sets the fields directly, so unlike the property setters it raises no Changed event.
        /// </summary>
        public void SetDefaults()
        {
            this._opacity = 64;
            this._offsetX = 1;
            this._offsetY = 1;
            this._color = Color.Black;
            this._size = 3;
            this._visible = true;
        }
    }

        #endregion

    #region LicenseEventArgs (class)

            /// <summary>
            /// Event data for license events. Handled is writable by handlers, and License and
            /// Record stay null when the event is built from a context only.
            /// </summary>
            public class LicenseEventArgs : System.EventArgs
    {
        public LicenseEventArgs(SecureLicense l, LicenseContext2 c, ValidationRecord r) : base()
        {
            _context = c;
            _license = l;
            _record = r;
        }

        public LicenseEventArgs(LicenseContext2 c) : base()
        {
            _context = c;
        }

        private SecureLicense _license;
        public SecureLicense License { get { return _license; } }
        private LicenseContext2 _context;
        public LicenseContext2 Context { get { return _context; } }
        private ValidationRecord _record;
        public ValidationRecord Record { get { return _record; } }
        private bool _handled;
        public bool Handled { get { return _handled; } set { _handled = value; } }
    }

        #endregion

    #region ContextLimitEventArgs (class)

    /// <summary>
    /// Context and Limit are assigned through their setters after construction and start as null.
    /// </summary>
    public class ContextLimitEventArgs : System.EventArgs
    {
        public ContextLimitEventArgs() : base() { }

        private LicenseContext2 _context;
        public LicenseContext2 Context { get { return _context; } set { _context = value; } }

        private Limit _limit;
        public Limit Limit { get { return _limit; } set { _limit = value; } }
    }

    #endregion

    #region ValidationRecord (class)

        /// <summary>
        /// One validation result: an error code, its looked-up message, an optional related object
        /// and exception, a severity, and nested detail records.
        /// </summary>
        [Serializable()]
        public sealed class ValidationRecord
    {
        /// <summary>
        /// No exception and severity NotSet, so Severity is derived from sub-records.
        /// </summary>
        public ValidationRecord(string errorCode) : this(errorCode, null, null, ErrorSeverity.NotSet) { }
        public ValidationRecord(string errorCode, object relatedObject, Exception exception, ErrorSeverity severity, params object[] parameters) : this(errorCode, relatedObject, exception, severity, false, parameters) { }

        private string _errorCode;
        private string _message;
        private object _relatedObject;
        private ErrorSeverity _severity;
        private System.Exception _exception;
        private ValidationRecordCollection _subRecords = new ValidationRecordCollection();
        private bool _isReadOnly = false;

        /// <summary>
        /// noSub is true for the detail records built here, which stops them from adding details of
        /// their own.
        /// </summary>
        private ValidationRecord(string eCode, object related, Exception ex, ErrorSeverity severity, bool noSub, params object[] args)
        {
            if ((eCode == null))
                eCode = "E_UnknownError";

            _errorCode = eCode;
            _relatedObject = related;
            _exception = ex;
            // An exception without an explicit severity counts as High.
            if (((ex != null) && (severity == ErrorSeverity.NotSet)))
                _severity = ErrorSeverity.High;
            else
                _severity = severity;

            // The message is the resource text for the code formatted with args; if the lookup
            // throws, the code itself becomes the message.
            try
            {
                _message = SR.GetString(eCode, args);
            }
            catch
            {
                _message = eCode;
            }

            if (!noSub)
            {
                // Failures while building details are swallowed, leaving the record with whatever
                // sub-records were added.
                try
                {
                    SecureLicenseException slEx = ex as SecureLicenseException;
                    // For a code "E_X", a resource "E_XDetailed" becomes a sub-record; a lookup
                    // result equal to the key counts as no resource. In that case the exception's
                    // message becomes a High sub-record, unless it equals the code.
                    if (!_errorCode.EndsWith("Detailed"))
                    {
                        string errorText = SR.GetString(_errorCode + "Detailed");
                        if (errorText != _errorCode + "Detailed")
                            SubRecords.Add(new ValidationRecord(_errorCode + "Detailed", related, ex, ErrorSeverity.NotSet, true, args));
                        else if ((ex != null))
                        {
                            errorText = GetExceptionMessage(ex);
                            if (errorText != eCode)
                                SubRecords.Add(new ValidationRecord(errorText, related, ex, ErrorSeverity.High, true, args));
                        }
                    }
                    else if ((ex != null))
                    {
                        // Codes already ending in Detailed skip the lookup and add only the
                        // exception message.
                        string eText = GetExceptionMessage(ex);
                        if (eText != eCode)
                            SubRecords.Add(new ValidationRecord(eText, related, ex, ErrorSeverity.High, true, args));
                    }

                    // A SecureLicenseException's DetailedMessage is nested one level deeper, under
                    // the last sub-record, at Low severity.
                    if ((slEx != null && slEx.DetailedMessage != null))
                        SubRecords[SubRecords.Count - 1].SubRecords.Add(new ValidationRecord(slEx.DetailedMessage, related, ex, ErrorSeverity.Low, true, args));
                }
                catch { }
            }
        }

        public string ErrorCode { get { return _errorCode; } }

        public string Message { get { return _message; } }

        public object RelatedObject { get { return _relatedObject; } set { ThrowIfReadOnly(); _relatedObject = value; } }

        /// <summary>
        /// When unset, returns the highest sub-record severity by enum value, found recursively
        /// because each child applies the same rule. For example, children Low and High give High,
        /// and no children give NotSet.
        /// </summary>
        public ErrorSeverity Severity
        {
            get
            {
                if ((_severity != ErrorSeverity.NotSet))
                    return _severity;
                else
                {
                    ErrorSeverity highest = ErrorSeverity.NotSet;
                    foreach (ValidationRecord vr in _subRecords)
                    {
                        ErrorSeverity s = vr.Severity;
                        if ((s > highest))
                            highest = s;
                    }
                    return highest;
                }
            }
            // Setters throw once MakeReadOnly has run.
            set { ThrowIfReadOnly(); _severity = value; }
        }

        public Exception Exception { get { return _exception; } set { ThrowIfReadOnly(); _exception = value; } }

        public ValidationRecordCollection SubRecords { get { return _subRecords; } }

        public bool IsReadOnly { get { return _isReadOnly; } }

        /// <summary>
        /// Turns an exception into display text. A SOAP fault is cut down to the server's message,
        /// developer mode gives the full ToString, chained exceptions are joined with " --&gt; ",
        /// and otherwise Message is used. Any failure falls back to ex.Message, or to empty text
        /// for null.
        /// </summary>
        public static string ExtractMessage(Exception ex, LicenseContext2 context)
        {
            try
            {
                if ((ex == null))
                    return "";
                if ((context == null))
                    context = SecureLicenseManager.CurrentContext;

                if ((ex is System.Web.Services.Protocols.SoapException))
                {
                    string soapMessage = ex.Message;
                    if ((soapMessage.IndexOf("Exception: ") > -1))
                    {
                        // Adding 11 skips the text "Exception: " itself, and the rest is cut at
                        // the next newline. For example, "...ArgumentException: Bad key\n at ..."
                        // yields "Bad key".
                        soapMessage = soapMessage.Substring(soapMessage.LastIndexOf("Exception: ") + 11);
                        soapMessage = soapMessage.Substring(0, soapMessage.IndexOf('\n'));
                    }
                    if ((soapMessage.IndexOf("-->") > -1))
                        soapMessage = soapMessage.Substring(soapMessage.LastIndexOf("-->") + 3);
                    return soapMessage.Trim();
                }
                else if (context.RequestInfo.DeveloperMode)
                {
                    return ex.ToString();
                }
                else if ((ex.InnerException != null))
                {
                    // Initial capacity is a guess of three times the outer message length.
                    StringBuilder sb = new StringBuilder(ex.Message.Length * 3);
                    // Walks the inner-exception chain; for example, outer "A" with inner "B" gives
                    // "A --> B".
                    for (Exception e = ex; (e != null); e = e.InnerException)
                    {
                        if (sb.Length > 0)
                            sb.Append(" --> ");
                        sb.Append(e.Message);
                    }
                    return sb.ToString();
                }
                else
                    return ex.Message;
            }
            catch
            {
                return ((ex == null) ? "" : ex.Message);
            }
        }

        public static string GetExceptionMessage(System.Exception ex) { return ValidationRecord.ExtractMessage(ex, null); }

        public override string ToString()
        {
            return FormatDetails(null);
        }
        /// <summary>
        /// The first line is this record's message. Each sub-record follows on its own line,
        /// indented one tab per nesting level, starting at one tab.
        /// </summary>
        public string FormatDetails(LicenseContext2 context)
        {
            if (context == null)
                context = SecureLicenseManager.CurrentContext;

            StringBuilder sb = new StringBuilder(255);
            sb.Append(_message);

            if ((_subRecords.Count > 0))
            {
                foreach (ValidationRecord sVr in _subRecords)
                    AppendDetails(sb, sVr, context, 1);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends vr's message on a new line after depth tabs. In developer mode it adds
        /// related-object, license-file location and exception lines, then recurses into vr's
        /// sub-records at depth plus one.
        /// </summary>
        internal void AppendDetails(StringBuilder sb, ValidationRecord vr, LicenseContext2 context, int depth)
        {
            if (sb.Length > 0)
                sb.Append(Environment.NewLine);
            sb.Append('\t', depth);
            sb.Append(vr._message);

            if (((context != null) && (context.RequestInfo.DeveloperMode)))
            {
                sb.Append(Environment.NewLine);

                if ((_relatedObject != null))
                {
                    sb.Append('\t', depth);
                    sb.Append("Related Object: ");
                    sb.Append(_relatedObject.ToString());
                    sb.Append(" [");
                    sb.Append(_relatedObject.GetType().ToString());
                    sb.Append("]");
                    sb.Append(Environment.NewLine);

                    // The location comes from the object itself when it is a LicenseFile, or from
                    // a SecureLicense's LicenseFile.
                    LicenseFile lfile = _relatedObject as LicenseFile;
                    if ((lfile == null && _relatedObject is SecureLicense))
                        lfile = ((SecureLicense)_relatedObject).LicenseFile;
                    if ((lfile != null))
                    {
                        sb.Append('\t', depth);
                        sb.Append("At: ");
                        sb.Append(lfile.Location);
                        sb.Append(Environment.NewLine);
                    }
                }

                if ((_exception != null))
                {
                    sb.Append('\t', depth);
                    sb.Append("Exception: ");
                    sb.Append(_exception.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            if ((vr._subRecords.Count > 0))
            {
                foreach (ValidationRecord sVr in vr._subRecords)
                    AppendDetails(sb, sVr, context, depth + 1);
            }
        }

        /// <summary>
        /// Freezes this record, every nested record and each sub-record collection, so setters
        /// throw afterwards.
        /// </summary>
        public void MakeReadOnly()
        {
            _isReadOnly = true;
            foreach (ValidationRecord ob in _subRecords)
                ob.MakeReadOnly();
            _subRecords.MakeReadOnly();
        }

        /// <summary>
        /// Guard called by every setter of the record.
        /// </summary>
        internal void ThrowIfReadOnly()
        {
            if (_isReadOnly)
                throw new SecureLicenseException("E_ReadOnlyObject", "ValidationRecord");
        }
    }

        #endregion

    #region ValidationRecordCollection (class)

        /// <summary>
        /// Typed list of validation records stored in the InnerList of WithEventsCollection.
        /// </summary>
        [Serializable]
        public sealed class ValidationRecordCollection : WithEventsCollection
    {
        public ValidationRecordCollection() : base() { }

        public ValidationRecordCollection(params ValidationRecord[] srs) : base() { AddRange(srs); }

        public ValidationRecord this[int index]
        {
            // The as cast yields null for items that are not records.
            get { return InnerList[index] as ValidationRecord; }
            set { InnerList[index] = value; }
        }

        public int Add(ValidationRecord vr) { return this.InnerList.Add(vr); }

        /// <summary>
        /// Builds a record and appends it, returning the record so the caller can add details to
        /// it.
        /// </summary>
        public ValidationRecord Add(string eCode, object relatedObject, Exception ex, ErrorSeverity severity, params object[] args)
        {
            ValidationRecord vr = new ValidationRecord(eCode, relatedObject, ex, severity, args);
            Add(vr);
            return vr;
        }

        /// <summary>
        /// These shortcuts pass NotSet, so severity comes from the exception (High) or from
        /// sub-records.
        /// </summary>
        public ValidationRecord CreateRelatedRecord(string eCode, object relatedObject, params object[] args) { return Add(eCode, relatedObject, null, ErrorSeverity.NotSet, args); }

        public ValidationRecord CreateSimpleRecord(string eCode, params object[] args) { return Add(eCode, null, null, ErrorSeverity.NotSet, args); }

        public ValidationRecord CreateExceptionRecord(string eCode, object relatedObject, Exception ex, params object[] args) { return Add(eCode, relatedObject, ex, ErrorSeverity.NotSet, args); }

        /// <summary>
        /// A null array is ignored; items are appended in order.
        /// </summary>
        public void AddRange(ValidationRecord[] items)
        {
            if ((items == null))
                return;

            foreach (ValidationRecord i in items)
                Add(i);
        }

        public void AddRange(ValidationRecordCollection items)
        {
            if ((items == null))
                return;

            foreach (ValidationRecord i in items)
                Add(i);
        }

        public void Insert(int index, ValidationRecord vr) { InnerList.Insert(index, vr); }

        public void Remove(ValidationRecord vr) { InnerList.Remove(vr); }

        public void CopyTo(ValidationRecord[] array, int arrayIndex) { InnerList.CopyTo(array, arrayIndex); }

        public int IndexOf(ValidationRecord vr) { return InnerList.IndexOf(vr); }

        public bool Contains(ValidationRecord vr) { return InnerList.Contains(vr); }

        public override string ToString() { return this.BuildText(null); }

        /// <summary>
        /// Renders every top-level record at depth 0 with its details indented below, using the
        /// current context when none is given.
        /// </summary>
        public string BuildText(LicenseContext2 context)
        {
            if ((context == null))
                context = SecureLicenseManager.CurrentContext;
            // Initial capacity allows 128 characters per record.
            StringBuilder sb = new StringBuilder(128 * Count);
            for (int i = 0; (i < Count); i++)
            {
                ValidationRecord vr = this[i];
                vr.AppendDetails(sb, vr, context, 0);
                // This separator comes on top of the leading newline AppendDetails adds, so
                // records are separated by a blank line.
                if (i < Count - 1)
                    sb.Append(Environment.NewLine);
            }
            return sb.ToString();
        }
    }

        #endregion
}

/*
 * Small UI pieces for the SuperForm. They include the ISuperFormLimit contract through which a
 * limit supplies a page, the PanelResultHandler callback, skinned and double-buffered control
 * types, an empty starting panel, a TreeList that draws nested validation records, and
 * MessageBoxEx. TreeList subscribes to its node collection's Changed event to tie each node to
 * itself and repaint. Every MessageBoxEx.Show overload funnels into one that builds the form,
 * shows it modally and disposes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
    // Pieces of the screens that no copy holds under any name, written from their callers in the
    // SuperForm and its panels, in their plainest working form (members the callers use only).

    /// <summary>A limit that can show a page of the SuperForm (declared as in 044/054 LicensingTypes.cs,
    /// whose other types are built from 053's SecureLicenseTypes.cs).</summary>
    internal interface ISuperFormLimit
    {
        string CustomForm { get; set; }
        bool FormShown { get; }
        SuperFormPanel CreatePanel(string pageId, SecureLicenseContext context);
    }

    /// <summary>Result of a panel shown on top of another (as in 054 LicensingTypes.cs).</summary>
    internal delegate void PanelResultHandler(FormResult result);

    /// <summary>The SuperForm's button.</summary>
    internal class SkinnedButton : Button
    {
        public bool AcceptsFocus { get; set; } = true;
        public Skin Skin { get; set; }
        public bool ShouldDrawFocus { get; set; } = true;

        public SkinnedButton()
        {
            // Marks the button as able to receive focus.
            SetStyle(ControlStyles.Selectable, true);
        }
    }

    /// <summary>A double-buffered panel.</summary>
    internal class BufferedPanel : Panel
    {
        public bool PaintFakeBackground { get; set; }
        public bool OffsetBackgroundImage { get; set; }

        public BufferedPanel()
        {
            // Painting goes to an off-screen buffer first, which avoids flicker when the skinned
            // background is redrawn.
            DoubleBuffered = true;
        }
    }

    /// <summary>A panel drawn over the SuperForm's background.</summary>
    internal class SkinnedPanel : BufferedPanel
    {
        public bool OverlayOnly { get; set; }
    }

    /// <summary>The empty page the SuperForm shows before its first panel.</summary>
    internal sealed class BlankPanel : SuperFormPanel
    {
        public BlankPanel() : base(null)
        {
        }

        protected internal override void InitializePanel()
        {
        }
    }

    /// <summary>The error report's list of validation records: each node and its expanded children, one under another.</summary>
    internal sealed class TreeList : Control
    {
        private readonly TreeListNodeCollection _nodes = new TreeListNodeCollection();

        public TreeList()
        {
            // ResizeRedraw repaints the whole list on resize. OptimizedDoubleBuffer with
            // AllPaintingInWmPaint draws each frame in one buffered pass.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            // For every change, whether add, remove or set, the element's _treeList is pointed at
            // this list before the repaint. A Clear arrives with a null element and only
            // invalidates.
            _nodes.Changed += (s, e) => { var n = e.Element as TreeListNode; if (n != null) n._treeList = this; Invalidate(); };
        }

        public TreeListNodeCollection Nodes { get { return _nodes; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Starts 2 pixels below the top; y is passed by ref so that nested levels continue
            // below their parent.
            float y = 2;
            Paint(e.Graphics, _nodes, 2, ref y);
        }

        /// <summary>
        /// Each node's PaintItem returns the size it drew, and y advances by that height plus 2;
        /// expanded nodes recurse indented 16 pixels. For example, two collapsed nodes 18 pixels
        /// high move y from 2 to 22 to 42. Width - x - 2 keeps a 2-pixel right margin at every
        /// depth.
        /// </summary>
        private void Paint(Graphics g, TreeListNodeCollection nodes, float x, ref float y)
        {
            foreach (TreeListNode node in nodes)
            {
                y += node.PaintItem(g, new RectangleF(x, y, Width - x - 2, Height)).Height + 2;
                if (node.IsExpanded)
                    Paint(g, node.Nodes, x + 16, ref y);
            }
        }
    }

    /// <summary>The runtime's message box: a text, the buttons asked for and, for an exception, its message.</summary>
    internal class MessageBoxEx : Form
    {
        public static string DefaultSupportEmailAddress;

        public bool UsePanelStyle { get; set; }

        public MessageBoxEx(string messageId, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxExOptions options, object param)
        {
            // The caption is a resource id, resolved here, with UI_ValidationNoticeTitle when none
            // is given.
            Text = SR.GetString(caption ?? "UI_ValidationNoticeTitle");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 150);
            // Literal text takes precedence; only when it is null is the message id looked up.
            Controls.Add(new Label { Text = text ?? SR.GetString(messageId), Dock = DockStyle.Fill, Padding = new Padding(12) });
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            Controls.Add(bar);
            // The bar flows right to left, so the first button added ends up rightmost.
            foreach (DialogResult r in ButtonsOf(buttons))
            {
                // The button text is the DialogResult name, for example "Retry".
                var b = new Button { Text = r.ToString(), DialogResult = r };
                bar.Controls.Add(b);
                if (AcceptButton == null) AcceptButton = b;
            }
        }

        /// <summary>
        /// Each array is listed in reverse of reading order, because the right-to-left bar reverses
        /// it again. OK and any unlisted value give a single OK button.
        /// </summary>
        private static DialogResult[] ButtonsOf(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.Cancel, DialogResult.OK };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.No, DialogResult.Yes };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Cancel, DialogResult.No, DialogResult.Yes };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Cancel, DialogResult.Retry };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Ignore, DialogResult.Retry, DialogResult.Abort };
                default: return new[] { DialogResult.OK };
            }
        }

        public static MessageBoxEx MakeExceptionMessageBox(IWin32Window owner, string message, Exception ex, string messageId, MessageBoxExOptions options, MessageBoxButtons buttons)
        {
            // A given message goes on its own line above the exception's text.
            string text = message == null ? ValidationRecord.GetExceptionMessage(ex) : message + Environment.NewLine + ValidationRecord.GetExceptionMessage(ex);
            return new MessageBoxEx(messageId, text, null, buttons, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, options, null);
        }

        public static DialogResult ShowException(Exception ex)
        {
            // The using disposes the form once the modal loop returns its result.
            using (var box = MakeExceptionMessageBox(null, null, ex, null, MessageBoxExOptions.SupportButtons, MessageBoxButtons.OK))
                return box.ShowDialog();
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxExOptions options)
        {
            // text is a resource id here, unlike the constructor's literal text argument.
            using (var box = new MessageBoxEx(null, SR.GetString(text), caption, buttons, icon, defaultButton, options, null))
                return box.ShowDialog(owner);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1, MessageBoxExOptions.SupportButtons);
        }

        public static DialogResult Show(IWin32Window owner, string text)
        {
            return Show(owner, text, null, MessageBoxButtons.OK, MessageBoxIcon.None);
        }
    }
}

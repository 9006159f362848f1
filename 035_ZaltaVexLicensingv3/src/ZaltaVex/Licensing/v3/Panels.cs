/*
 * Four screens of the licensing UI. InfoPanel shows a text or a link with a way back,
 * ExtensionPanel extends limits by a typed code or online, RegisterOnlinePanel runs an
 * asynchronous registration and routes its outcome, and ProxyForm edits the proxy used for server
 * calls. The three panels add their controls in the constructor, then add bottom buttons and set
 * the SuperForm's Accept and Cancel buttons in InitializePanel, and they finish by calling Return
 * with a FormResult. A failed extension or registration opens an ErrorReportPanel built from the
 * context's latest validation record.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
    // Panels and a dialog that the SuperForm and its panels open and that no copy holds under any
    // name, written from their callers in their plainest working form.

    /// <summary>A text or an address (a link), with a button back (BetaLimit, the EULA and privacy links).</summary>
    internal class InfoPanel : SuperFormPanel
    {
        private readonly ShadowLabel _text = new ShadowLabel();

        /// <summary>
        /// Passes no URL, so the constructor below takes the link target from the text itself when
        /// that text is an absolute URI.
        /// </summary>
        public InfoPanel(string address) : this(address, null)
        {
        }

        public InfoPanel(string text, Uri url) : base(null)
        {
            _text.Text = text;
            // An explicit url wins. Otherwise the text becomes the link only if it parses as an
            // absolute URI: a full http address gets a link, while a sentence such as "Trial
            // expired" gets Url null and shows as plain text.
            _text.Url = url != null ? url.ToString() : Uri.IsWellFormedUriString(text, UriKind.Absolute) ? text : null;
            _text.Dock = DockStyle.Fill;
            _text.BackColor = Color.Transparent;
            Controls.Add(_text);
        }

        protected internal override void InitializePanel()
        {
            // Back is also the AcceptButton, so pressing Enter leaves the panel with Incomplete,
            // the same result as a click.
            Button back = AddBottomButton("UI_GoBack");
            back.Click += (s, e) => Return(FormResult.Incomplete);
            SuperForm.AcceptButton = back;
        }
    }

    /// <summary>
    /// Extends the limits that can be extended: by a code the user enters, or at the limits'
    /// servers (ActivationPanel's Extend; ExtendableLimit's extension form).
    /// </summary>
    internal class ExtensionPanel : SuperFormPanel
    {
        /// <summary>
        /// Never null: a null argument becomes an empty array, and the base constructor gets the
        /// first limit or null.
        /// </summary>
        private readonly Limit[] _limits;
        private readonly TextBox _code = new TextBox { Left = 24, Top = 96, Width = 400 };
        private readonly ShadowLabel _notice = new ShadowLabel { Left = 24, Top = 24, Width = 620, Height = 64, BackColor = Color.Transparent };

        public ExtensionPanel(bool mustExtend, Limit[] limits) : base(limits != null && limits.Length > 0 ? limits[0] : null)
        {
            _limits = limits ?? new Limit[0];
            Controls.Add(_notice);
            Controls.Add(_code);
        }

        protected internal override void InitializePanel()
        {
            _notice.Text = "";
            // The notice starts empty each time and gets one line per limit. Every element must
            // implement IExtendableLimit, or the cast in the foreach throws.
            foreach (IExtendableLimit limit in _limits)
                _notice.Text += limit.GetUseDescription(SuperForm.Context) + Environment.NewLine;
            Button cancel = AddBottomButton("UI_Cancel");
            cancel.Click += (s, e) => Return(FormResult.Incomplete);
            Button online = AddBottomButton("UI_ExtendOnline");
            // Online extension counts only ValidationResult.Valid as success; every other result
            // falls through to the next limit.
            online.Click += (s, e) => Extend(l => l.ExtendAtServer(SuperForm.Context, true) == ValidationResult.Valid);
            Button code = AddBottomButton("UI_Extend");
            // The typed code is trimmed, so surrounding spaces pasted with it do not cause a
            // mismatch.
            code.Click += (s, e) => Extend(l => l.ExtendByCode(SuperForm.Context, _code.Text.Trim()));
            // Escape cancels and Enter tries the typed code, not the online route.
            SuperForm.CancelButton = cancel;
            SuperForm.AcceptButton = code;
        }

        /// <summary>
        /// Tries the given extension on each limit in order and returns Success at the first that
        /// succeeds, so later limits are not tried. If none succeeds, including when there are no
        /// limits at all, the error report opens with the latest validation record.
        /// </summary>
        private void Extend(Func<IExtendableLimit, bool> extend)
        {
            foreach (IExtendableLimit limit in _limits)
                if (extend(limit))
                {
                    Return(FormResult.Success);
                    return;
                }
            ShowPanel(new ErrorReportPanel(null, null, SR.GetString("E_CouldNotExtend"), new ValidationRecordCollection(SuperForm.Context.LatestValidationRecord)), null);
        }
    }

    /// <summary>Registers at the limit's servers and shows the result; a refusal opens the error report (RegistrationPanel).</summary>
    internal class RegisterOnlinePanel : SuperFormPanel
    {
        private readonly LicenseValuesDictionary _registrationInfo;
        private readonly ShadowLabel _notice = new ShadowLabel { Left = 24, Top = 24, Width = 620, Height = 48, BackColor = Color.Transparent };
        private readonly ProgressBar _progress = new ProgressBar { Left = 24, Top = 80, Width = 620, Style = ProgressBarStyle.Marquee };
        /// <summary>
        /// Null until the panel is first shown; the Cancel handler and Completed both rely on it
        /// being set by then.
        /// </summary>
        private AsyncValidationRequest _request;

        public RegisterOnlinePanel(RegistrationLimit limit, LicenseValuesDictionary registrationInfo) : base(limit)
        {
            _registrationInfo = registrationInfo;
            Controls.Add(_notice);
            Controls.Add(_progress);
        }

        protected internal override void InitializePanel()
        {
            _notice.Text = SR.GetString("UI_RegisteringOnlineNotice");
            Button cancel = AddBottomButton("UI_Cancel");
            // While the request runs this stops it (its outcome comes through Completed), as ActivateOnlinePanel does.
            cancel.Click += (s, e) => { if (_request != null && !_request.IsComplete) _request.Cancel(); else Return(FormResult.Incomplete); };
            SuperForm.CancelButton = cancel;
        }

        protected internal override void PanelShown(bool safeToChange)
        {
            base.PanelShown(safeToChange);
            // The request is started only once and only when the panel may change; a later
            // PanelShown finds _request set and does nothing.
            if (safeToChange && _request == null)
                _request = ((RegistrationLimit)Limit).RegisterAsync(SuperForm.Context, true, _registrationInfo, Completed);
        }

        private void Completed(object sender, EventArgs e)
        {
            // A null Parent means the panel has already left the form, so a late result is
            // dropped.
            if (Parent == null) return;
            ValidationResult result = _request.GetResult();
            // Valid, Retry and Canceled map straight to a Return. Every other result stops the
            // marquee and opens the error report, whose closing returns Incomplete.
            if (result == ValidationResult.Valid) Return(FormResult.Success);
            else if (result == ValidationResult.Retry) Return(FormResult.Retry);
            else if (result == ValidationResult.Canceled) Return(FormResult.Incomplete);
            else BeginInvoke(new MethodInvoker(() =>
            {
                _progress.Style = ProgressBarStyle.Blocks;
                ShowPanel(new ErrorReportPanel(null, null, SR.GetString("E_CouldNotRegister"), new ValidationRecordCollection(SuperForm.Context.LatestValidationRecord), true), r => Return(FormResult.Incomplete));
            }));
        }
    }

    /// <summary>The proxy the runtime's servers are called through (the SuperForm's Ctrl+F7).</summary>
    internal class ProxyForm : Form
    {
        private readonly TextBox _address = new TextBox(), _username = new TextBox(), _password = new TextBox { UseSystemPasswordChar = true }, _domain = new TextBox();

        public ProxyForm(string address, string noticeId)
        {
            Text = SR.GetString("UI_ProxyTitle");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(380, 200);
            _address.Text = address;
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            // A leading '#' on the notice id is stripped before lookup. The notice spans both
            // columns of row 0, the four label and box pairs fill rows 1 to 4, and OK sits in row
            // 5.
            table.Controls.Add(new Label { Text = SR.GetString(noticeId.TrimStart('#')), AutoSize = true }, 0, 0);
            table.SetColumnSpan(table.GetControlFromPosition(0, 0), 2);
            string[] names = { "UI_ProxyAddress", "UI_Username", "UI_Password", "UI_Domain" };
            TextBox[] boxes = { _address, _username, _password, _domain };
            for (int i = 0; i < boxes.Length; i++)
            {
                table.Controls.Add(new Label { Text = SR.GetString(names[i]), AutoSize = true }, 0, i + 1);
                boxes[i].Width = 220;
                table.Controls.Add(boxes[i], 1, i + 1);
            }
            var ok = new Button { Text = SR.GetString("UI_OK"), DialogResult = DialogResult.OK };
            // An empty address passes null to SetProxy; otherwise a proxy is built from all four
            // boxes. Because the button's DialogResult is OK, the click also closes the dialog.
            ok.Click += (s, e) => Config.SetProxy(_address.Text.Length == 0 ? null : Toolbox.MakeWebProxy(_address.Text, _username.Text, _password.Text, _domain.Text));
            table.Controls.Add(ok, 1, boxes.Length + 1);
            Controls.Add(table);
            AcceptButton = ok;
        }
    }
}

using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
    // The half of SuperFormLimit and SecureLicenseContext that shows the SuperForm. No copy holds
    // it (the limits of 044 call ShowForm and override CreatePanel; 044's SecureLicenseManager
    // calls context.ShowPanel); written from those callers and the SuperForm's own members.

    public abstract partial class SuperFormLimit : ISuperFormLimit
    {
        /// <summary>The panel for a page of this limit; null when the limit has no such page.</summary>
        internal virtual SuperFormPanel CreatePanel(string pageId, SecureLicenseContext context)
        {
            return null;
        }

        SuperFormPanel ISuperFormLimit.CreatePanel(string pageId, SecureLicenseContext context)
        {
            return CreatePanel(pageId, context);
        }

        /// <summary>Shows the limit's page in the context's SuperForm and waits for its result.</summary>
        protected FormResult ShowForm(SecureLicenseContext context, string pageId)
        {
            if (!context.CanShowWindowsForm)
                return FormResult.NotShown;
            FormResult result = context.ShowForm(this, pageId);
            FormShown = true;
            return result;
        }
    }

    public sealed partial class SecureLicenseContext
    {
        private SuperForm _superForm;

        public bool IsSuperFormVisible
        {
            get { return _superForm != null && _superForm.Visible; }
        }

        internal FormResult ShowForm(ISuperFormLimit limit, string pageId)
        {
            SuperFormPanel panel = limit.CreatePanel(pageId, this);
            if (panel == null)
                throw new SecureLicenseException("E_InvalidPageId", ((Limit)limit).Name, pageId);
            return ShowPanel(panel);
        }

        /// <summary>
        /// Shows the panel: on top of the panel shown when the SuperForm is already open (its result
        /// comes back when it returns), otherwise in a new SuperForm shown as a dialog.
        /// </summary>
        internal FormResult ShowPanel(SuperFormPanel panel)
        {
            HasFormBeenShown = true;
            if (IsSuperFormVisible)
            {
                _superForm.ShowPanel(panel, true);
                return _superForm.GetResult();
            }
            try
            {
                _superForm = new SuperForm(this);
                if (_lastTheme != null)
                    _superForm.Theme = _lastTheme;
                _superForm.ShowPanel(panel, false);
                _superForm.ShowDialog();
                return _superForm.FormResult;
            }
            finally
            {
                _superForm.Dispose();
                _superForm = null;
            }
        }

        internal DialogResult ShowDialog(Form form)
        {
            return IsSuperFormVisible ? _superForm.ShowDialogWithEffects(form) : form.ShowDialog();
        }
    }
}

/*
 * Web control that forces child-control creation during page load, where that creation ends by
 * throwing an exception.
 */
namespace Prirador.CA.WLM {
    using System;
    using System.Web.UI.WebControls;

    internal class SubscriptionListActionControl : WebControl {
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            this.EnsureChildControls();
        }

        protected override void CreateChildControls() {
            base.CreateChildControls();
            // Reached from OnLoad through EnsureChildControls, so loading this control raises this
            // exception after the base creation step runs.
            throw new Exception("SubscriptionListActionControl");
        }
    }
}

/*
 * Field control for the custom mask column that hands editing to a PreviewControl. When the
 * license check fails, CreateChildControls adds a license message instead of the editor. In
 * Display mode it adds nothing more. Otherwise it builds a new PreviewControl configured from the
 * field's serialized mask list, separator, case and unique scope. Value reads and writes call
 * EnsureChildControls first, so the preview exists before GetValue or SetValue runs.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using Prirador.SharePoint.CustomMask.FieldEditors;
using Prirador.SharePoint.CustomMask.FieldTypeCode;


namespace Prirador.SharePoint.CustomMask
{
    public class CustomMaskFieldControl : FieldLicenseBaseControl
    {
        private CustomMaskField _field;
        PreviewControl pc;
        /// <summary>
        /// The preview built here carries only the field and an ID. CreateChildControls replaces it
        /// with a fully configured one in edit and new modes.
        /// </summary>
        public CustomMaskFieldControl(CustomMaskField fld)
        {
            _field = fld;
            pc = new PreviewControl();
            pc.Field = _field;
            pc.ID = this.ID + "preview";
        }
        protected override void CreateChildControls()
        {
            if (Field == null)
                return;

            base.CreateChildControls();
            if (!CheckLicense(this, null, true))
            {
                this.Controls.Add(new LiteralControl("Your License is expired. Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>"));
                return;
            }
            if (ControlMode == SPControlMode.Display)
                return;


            pc = new PreviewControl();
            pc.Width = Unit.Percentage(100);
            this.Controls.Add(pc);
            pc.ControlMode = this.ControlMode;
            pc.Field = _field;
            pc.ID = this.ID + "preview";
            // CustomProperty holds the XML of a List<MaskDescriptor>. Deserialization throws if it
            // is null, empty or not valid XML for that type.
            pc.PreviewList = Extensions.SerializeFromString<List<MaskDescriptor>>(_field.CustomProperty);
            pc.Separator = _field.Separator;
            pc.Case = _field.Case;
            pc.Scope = _field.UniqueScope;
            // Initialize is called after every setting is assigned, so it sees the complete
            // configuration.
            pc.Initialize();
            if (pc == null) {
                throw new ArgumentException("");
            }

        }

        public override object Value
        {
            get
            {
                EnsureChildControls();
                // In Display mode, or after a failed license check, pc is still the constructor's
                // unconfigured instance.
                return pc.GetValue();
            }
            set
            {
                EnsureChildControls();
                pc.SetValue((string)value);
            }
        }

        protected override void Render(HtmlTextWriter output)
        {
            base.Render(output);
        }
    }
}

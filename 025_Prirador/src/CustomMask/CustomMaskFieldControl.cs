/*
 * Form control for CustomMaskField that builds a PreviewControl from the field's saved mask list,
 * separator, case and scope, and passes value reads and writes to it. The preview is built only
 * after the license check passes and only outside display mode. In display mode, or when the
 * license fails, the preview created in the constructor is the one in use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;

namespace Prirador.CustomMask
{
    public class CustomMaskFieldControl : FieldLicenseBaseControl
    {
        CustomMaskField field;

        PreviewControl pFCntrl;

        public CustomMaskFieldControl(CustomMaskField field)
        {
            this.field = field;
            // CreateChildControls replaces this preview with a fresh, fully configured one when it
            // gets past the license and display-mode checks.
            this.pFCntrl = new PreviewControl() { Field = field, ID = this.ID + "preview" };
        }

        protected override void CreateChildControls()
        {
            if (this.Field == null) return;
            base.CreateChildControls();
            
            // When the license check fails, a message replaces the editor and no preview is added.
            if(CheckLicense(this, null, true) == false)
            {
                Controls.Add(new LiteralControl("Your License is expired. Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>"));
                return;
            }

            if (this.ControlMode == SPControlMode.Display) return;
            pFCntrl = new PreviewControl();
            pFCntrl.Width = new Unit(100, UnitType.Percentage);
            this.Controls.Add(pFCntrl);

            pFCntrl.ControlMode = this.ControlMode;
            pFCntrl.Field = field;
            pFCntrl.ID = this.ID + "preview";
            // CustomProperty holds a serialized List<MaskDescriptor>, which is deserialized every
            // time the child controls are built.
            pFCntrl.PreviewList = Extensions.SerializeFromString<List<MaskDescriptor>>(field.CustomProperty);
            pFCntrl.Separator = field.Separator;
            pFCntrl.Case = field.Case;
            pFCntrl.Scope = field.UniqueScope;
            // Initialize is called only after every preview property has been set.
            pFCntrl.Initialize();
            
            
            if (pFCntrl == null)
            {
                throw new ArgumentException("");
            }
        }

        public override object Value
        {
            get
            {
                // EnsureChildControls makes CreateChildControls run first, so the preview has the
                // field's settings before a value is read or written.
                this.EnsureChildControls();
                return pFCntrl.GetValue();
            }
            set
            {
                this.EnsureChildControls();
                pFCntrl.SetValuesFromHtml((string)value);

            }
        }

        protected override void Render(HtmlTextWriter output)
        {
            base.Render(output);
        }
    }
}

/*
 * Crops an image stored in SharePoint and writes the result back over the same file. Execute runs
 * a license check and then runs ExecuteInternal with elevated privileges. ExecuteInternal looks up
 * the file from ListItemUrl and the site in __Context. It decodes the image and cuts out the
 * rectangle given by OffsetX, OffsetY, Width and Height. If the image already has the target size,
 * it leaves the file alone. The base-class ExecutionContext is set only for the length of one
 * Execute call.
 */
using ZaltaVex.Licensing.v3;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Web;
using System.Web.UI;
using System.Workflow.Activities;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using Microsoft.SharePoint.WorkflowActions;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Web.UI.HtmlControls;
using Prirador.Sharepoint.Activities.Net.Images;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class CropImage : Prirador.Sharepoint.Activities.BaseSharepointActivity
    {
        #region HelperShit
        /// <summary>
        /// Registering each input as a workflow dependency property lets the designer bind it to
        /// workflow data; the getters and setters read the value back through GetValue and SetValue
        /// at run time.
        /// </summary>
        static public readonly DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.CropImage));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Current SharePoint Site")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.CropImage.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CropImage.__ContextProperty, value);
            }
        }
        #endregion HelperShit

        #region ListItemUrl
        /// <summary>
        /// Names the image file that ExecuteInternal both reads and then overwrites in place.
        /// </summary>
        static public readonly DependencyProperty ListItemUrlProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ListItemUrl", typeof(System.String), typeof(Prirador.Sharepoint.Activities.CropImage));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("List Item Url")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ListItemUrl
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CropImage.ListItemUrlProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CropImage.ListItemUrlProperty, value);
            }
        }
        #endregion ListItemUrl

        #region OffsetX
        /// <summary>
        /// OffsetX and OffsetY give the top-left corner of the crop rectangle in source-image
        /// pixels.
        /// </summary>
        static public readonly DependencyProperty OffsetXProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OffsetX", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.CropImage));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Offset X")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int OffsetX
        {
            get
            {
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.CropImage.OffsetXProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CropImage.OffsetXProperty, value);
            }
        }
        #endregion OffsetX

        #region OffsetY
        static public readonly DependencyProperty OffsetYProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OffsetY", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.CropImage));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Offset Y")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int OffsetY
        {
            get
            {
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.CropImage.OffsetYProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CropImage.OffsetYProperty, value);
            }
        }
        #endregion OffsetY

        #region Width
        /// <summary>
        /// Width and Height give the crop rectangle's size, and they are also the size compared in
        /// the skip test in ExecuteInternal.
        /// </summary>
        static public readonly DependencyProperty WidthProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Width", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.CropImage));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Width")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int Width
        {
            get
            {
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.CropImage.WidthProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CropImage.WidthProperty, value);
            }
        }
        #endregion Width

        #region Height
        static public readonly DependencyProperty HeightProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Height", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.CropImage));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Height")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int Height
        {
            get
            {
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.CropImage.HeightProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CropImage.HeightProperty, value);
            }
        }
        #endregion Height

        public CropImage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Whether the crop succeeds or is skipped, this returns Closed directly. An exception is
        /// logged and rethrown instead.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense l = new VLicense();
            // A failed license check closes the activity at once, without touching the file and
            // without raising an error.
            if (!l.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
           

            try
            {
                // The base-class ExecutionContext holds this call's context only while the work
                // runs; finally clears it even when an exception propagates.
                ExecutionContext = executionContext;
                // SPSecurity.RunWithElevatedPrivileges runs ExecuteInternal under the application
                // pool identity rather than the workflow user.
                SPSecurity.RunWithElevatedPrivileges(this.ExecuteInternal);
            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown with its stack intact, so the workflow
                // still sees the failure.
                LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            return ActivityExecutionStatus.Closed;
        }

        private void ExecuteInternal()
        {
            SPFile file = SharePointWorkflowHelpers.GetFileAsUser(this.__Context.Web, this, ListItemUrl);
            // The stream must stay open for as long as the Image is in use, because GDI+ reads
            // from it lazily; the nested using blocks dispose the image first.
            using (Stream stream = file.OpenBinaryStream())
            {
                using (System.Drawing.Image image = System.Drawing.Image.FromStream(stream))
                {
                    // The test compares only the whole image size with Width and Height and
                    // ignores the offsets. For example, a 300x200 image with Width 300 and Height
                    // 200 is returned untouched whatever OffsetX and OffsetY hold.
                    if (image.Width == Width && image.Height == Height) //It's already resized
                    {
                        return;
                    }

                    // Any other size is cropped to Rectangle(OffsetX, OffsetY, Width, Height). For
                    // example, offsets 10,20 with size 100x50 keep pixels x 10–109 and y 20–69.
                    // The result then replaces the original file's content.
                    using (System.Drawing.Image newImage = ImageResizer.CropImage(image, new Rectangle(OffsetX, OffsetY, Width, Height)))
                    {
                        ImageResizer.SaveToSharePointFile(newImage, file);
                    }
                }
            }

        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "CropImage";
        }
    }
}

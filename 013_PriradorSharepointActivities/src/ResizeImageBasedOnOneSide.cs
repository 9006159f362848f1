/*
 * Resizes an image file stored in SharePoint and saves the result back over the same file. The
 * size comes from one value, NewValue, and a Mode passed to ImageResizer.ResizeBySide. Execute
 * checks the license and sets the base-class ExecutionContext for the duration of the call. It
 * then runs ExecuteInternal with elevated privileges, logging and rethrowing any exception.
 * ExecuteInternal looks up the file from ListItemUrl, decodes it, resizes it and writes the new
 * image into the file.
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
    public class ResizeImageBasedOnOneSide : BaseSharepointActivity
    {
        #region HelperShit
        /// <summary>
        /// Supplies the site, through its Web, that is used to look up the file.
        /// </summary>
        static public readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(ResizeImageBasedOnOneSide));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Current SharePoint Site")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(ResizeImageBasedOnOneSide.__ContextProperty)));
            }
            set
            {
                base.SetValue(ResizeImageBasedOnOneSide.__ContextProperty, value);
            }
        }
        #endregion HelperShit

        #region ListItemUrl
        /// <summary>
        /// Identifies the file that is both read and overwritten.
        /// </summary>
        static public readonly DependencyProperty ListItemUrlProperty = DependencyProperty.Register("ListItemUrl", typeof(string), typeof(ResizeImageBasedOnOneSide));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("List Item Url")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ListItemUrl
        {
            get
            {
                return ((string)(base.GetValue(ResizeImageBasedOnOneSide.ListItemUrlProperty)));
            }
            set
            {
                base.SetValue(ResizeImageBasedOnOneSide.ListItemUrlProperty, value);
            }
        }
        #endregion ListItemUrl

        #region NewWidth
        /// <summary>
        /// Passed to ResizeBySide as its size argument, next to Mode; the property is registered
        /// and exposed as NewValue.
        /// </summary>
        static public readonly DependencyProperty NewValueProperty = DependencyProperty.Register("NewValue", typeof(int), typeof(ResizeImageBasedOnOneSide));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("New Width")]
        public int NewValue
        {
            get
            {
                return ((int)(base.GetValue(ResizeImageBasedOnOneSide.NewValueProperty)));
            }
            set
            {
                base.SetValue(ResizeImageBasedOnOneSide.NewValueProperty, value);
            }
        }
        #endregion NewWidth

        #region Mode
        /// <summary>
        /// Kept as an int so it can be bound in the designer, then cast to
        /// ResizeImageBasedOnSideType in ExecuteInternal. A C# enum cast does not check the range,
        /// so any int passes the cast.
        /// </summary>
        static public readonly DependencyProperty ModeProperty = DependencyProperty.Register("Mode", typeof(int), typeof(ResizeImageBasedOnOneSide));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Mode")]
        public int Mode
        {
            get
            {
                return ((int)(base.GetValue(ResizeImageBasedOnOneSide.ModeProperty)));
            }
            set
            {
                base.SetValue(ResizeImageBasedOnOneSide.ModeProperty, value);
            }
        }
        #endregion Mode

        public ResizeImageBasedOnOneSide()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The activity returns Closed once the resize is saved, or right away if the license check
        /// fails. Exceptions are logged and rethrown.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense l = new VLicense();
            if (!l.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }


            try
            {
                ExecutionContext = executionContext;
                // The resize runs under the application pool identity through
                // SPSecurity.RunWithElevatedPrivileges. ExecutionContext is cleared in finally
                // either way.
                SPSecurity.RunWithElevatedPrivileges(this.ExecuteInternal);
            }
            catch (Exception ex)
            {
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
            // The source stream stays open for as long as the decoded Image is in use, which GDI+
            // requires; disposal runs from the inside out.
            using (Stream stream = file.OpenBinaryStream())
            {
                using (System.Drawing.Image image = System.Drawing.Image.FromStream(stream))
                {
                    // There is no same-size check here, unlike CropImage, so the file is rewritten
                    // on every run, even when the size does not change.
                    using (System.Drawing.Image newImage = ImageResizer.ResizeBySide(image, NewValue, (ResizeImageBasedOnSideType)Mode))
                    {
                        ImageResizer.SaveToSharePointFile(newImage, file);
                    }
                }
            }

        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ResizeImageBasedOnOneSide";
        }
    }
}

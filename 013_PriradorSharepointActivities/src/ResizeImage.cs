/*
 * Resizes an image file stored in SharePoint and writes the result over the same file from a
 * workflow step. Execute checks the license, stores the execution context, and runs DoExecute with
 * elevated privileges, clearing the context in finally. DoExecute fetches the file at ListItemUrl
 * through SharePointWorkflowHelpers.GetFileAsUser and decodes it with System.Drawing. Unless the
 * image already has the requested size, it passes the image to ImageResizer.ResizeWithCrop and
 * saves the result back with ImageResizer.SaveToSharePointFile. The save encodes by file
 * extension, so only JPEG, PNG, BMP and TIFF file names can be written back.
 */
namespace Prirador.Sharepoint.Activities
{
    using ZaltaVex.Licensing.v3;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.Workflow;
    using Microsoft.SharePoint.WorkflowActions;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Security;
    using System.Security.Permissions;
    using System.Web;
    using System.Web.UI;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using System.Workflow.Runtime;
    using Prirador.Sharepoint.Activities.Net.Images;
    using System.Drawing;

    /// <summary>
    /// Resize an image of provided URL
    /// </summary>
    [LicenseProviderAttribute(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class ResizeImage : BaseSharepointActivity
    {
        /// <summary>
        /// Workflow properties
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ResizeImage));

        /// <summary>
        /// Current web
        /// </summary>
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ResizeImage.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ResizeImage.__ContextProperty, value);
            }
        }

        /// <summary>
        /// List Item Url 
        /// </summary>
        public static readonly DependencyProperty ListItemUrlProperty = DependencyProperty.Register("ListItemUrl", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ResizeImage));

        /// <summary>
        /// List Item Url 
        /// </summary>
        [Description("List Item Url")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string ListItemUrl
        {
            get
            {
                // Address of the image file that DoExecute reads and then overwrites.
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ResizeImage.ListItemUrlProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ResizeImage.ListItemUrlProperty, value);
            }
        }

        /// <summary>
        /// New Width
        /// </summary>
        public static readonly DependencyProperty NewWidthProperty = DependencyProperty.Register("NewWidth", typeof(int), typeof(Prirador.Sharepoint.Activities.ResizeImage));

        /// <summary>
        /// New Width
        /// </summary>
        [Description("New Width")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public int NewWidth
        {
            get
            {
                // Target width in pixels; with smart cropping it is the exact width left after
                // trimming, without it the image is stretched to it.
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.ResizeImage.NewWidthProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ResizeImage.NewWidthProperty, value);
            }
        }

        /// <summary>
        /// New Height
        /// </summary>
        public static readonly DependencyProperty NewHeightProperty = DependencyProperty.Register("NewHeight", typeof(int), typeof(Prirador.Sharepoint.Activities.ResizeImage));

        /// <summary>
        /// New Height
        /// </summary>
        [Description("New Height")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public int NewHeight
        {
            get
            {
                // Target height in pixels, used together with NewWidth both for the unchanged-size
                // check and for resizing.
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.ResizeImage.NewHeightProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ResizeImage.NewHeightProperty, value);
            }
        }

        /// <summary>
        /// SmartCropping
        /// </summary>
        public static readonly DependencyProperty SmartCroppingProperty = DependencyProperty.Register("SmartCropping", typeof(bool), typeof(Prirador.Sharepoint.Activities.ResizeImage), new PropertyMetadata(true));

        /// <summary>
        /// SmartCropping
        /// </summary>
        [Description("Smart-Cropping")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public bool SmartCropping
        {
            get
            {
                // Defaults to true through the PropertyMetadata in the registration above; true
                // keeps proportions and trims the overflow evenly from both sides, while false
                // stretches to the exact size.
                return ((bool)(base.GetValue(Prirador.Sharepoint.Activities.ResizeImage.SmartCroppingProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ResizeImage.SmartCroppingProperty, value);
            }
        }

        /// <summary>
        /// Initializes a new instance of the activity.
        /// </summary>
        public ResizeImage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Allows the workflow designer to autogenerate code
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        private void InitializeComponent()
        {
            this.Name = "ResizeImage";
        }

        /// <summary>
        /// Execute activity with elevated privileges
        /// </summary>
        /// <param name="executionContext">Activity context for execution</param>
        /// <returns>Execution result</returns>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense license = new VLicense();
            // A failed license check closes the activity without opening or changing the file.
            if (!license.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                // Stored before elevation and cleared in the finally block below, so it is set
                // only while DoExecute runs.
                ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(DoExecute);
            }
            catch (System.Exception ex)
            {
                // The exception is recorded through LogException and rethrown unchanged, so the
                // workflow still sees the failure.
                LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            // Success returns Closed directly, also when DoExecute returned early because the size
            // already matched.
            return ActivityExecutionStatus.Closed;
        }

        private void DoExecute()
        {
            // GetFileAsUser receives the current workflow web, this activity and ListItemUrl, and
            // the same SPFile object is the save target later.
            SPFile image = SharePointWorkflowHelpers.GetFileAsUser(__Context.Web, this, ListItemUrl);
            // The binary stream stays open for the whole resize because the decoded image is built
            // from it.
            using (Stream imageStream = image.OpenBinaryStream())
            {
                using (Image loadedImageToResize = Image.FromStream(imageStream))
                {
                    // Example: a 640x480 file with NewWidth 640 and NewHeight 480 is left
                    // untouched and not saved again; a difference in either dimension leads to a
                    // resize.
                    if (loadedImageToResize.Width == NewWidth && loadedImageToResize.Height == NewHeight)
                    {
                        return;
                    }

                    // Example with smart cropping, 800x600 to 200x200: ratioX 0.25 is not greater
                    // than ratioY 0.333, so the image is scaled to 266x200 and cropped from
                    // x=(266-200)/2=33, giving 200x200.
                    using (Image resizedImage = ImageResizer.ResizeWithCrop(loadedImageToResize, NewWidth, NewHeight, SmartCropping))
                    {
                        // Overwrites the file that was read, encoded by its extension (JPEG at
                        // quality 85). Any other extension throws ArgumentOutOfRangeException,
                        // which Execute logs and rethrows.
                        ImageResizer.SaveToSharePointFile(resizedImage, image);
                    }
                }
            }
        }
    }
}

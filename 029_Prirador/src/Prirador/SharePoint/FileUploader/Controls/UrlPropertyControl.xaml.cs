/*
 * Edits a hyperlink field as two text boxes, address and description, that are packed into and out
 * of an SPFieldUrlValue. Assigning FieldValue parses a string into that type and blanks any part
 * that is missing. Reading FieldValue builds a new value from the boxes and returns its string
 * form. GetSPFieldUrlValueFromObject normalises a string or an SPFieldUrlValue, turns UNC paths
 * into file: URLs, and uses IsProtocolAllowed to accept only listed schemes or server-relative
 * paths.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class UrlPropertyControl : UserControl, IPropertyControl
    {
        public string FieldDescription
        {
            get { return descriptionField.Text; }
            set
            {
                this.descriptionField.Text = value;

            }
        }

        public UrlPropertyControl()
        {
            InitializeComponent();
            // The labels are assigned after InitializeComponent because the named text blocks are
            // created there.
            this.labelUrl.Text = FileUploader.Resources.UrlPropertyControl_Url;
            this.labelDescription.Text = FileUploader.Resources.UrlPropertyControl_Description;

        }

        #region IPropertyControl Members

        public string FieldName
        {
            get
            {
                return fielName.Text;
            }
            set
            {
                fielName.Text = value;
            }
        }
        private string[] _contentTypes;

        public string[] ContentTypes
        {
            get
            {
                return _contentTypes;
            }
            set
            {
                _contentTypes = value;
            }
        }

        public object FieldValue
        {
            get
            {
                SPFieldUrlValue urlValue = new SPFieldUrlValue();
                urlValue.Url = fieldUrl.Text;
                // The description is included only when an address is present, so a description
                // typed without an address is not returned.
                if (!String.IsNullOrEmpty(this.fieldUrl.Text))
                {
                    urlValue.Description = fieldDescription.Text;
                }
                return urlValue.ToString();
            }
            set
            {
                // A non-string value becomes null through the as cast, and that null is passed to
                // the SPFieldUrlValue constructor.
                var spValue = new SPFieldUrlValue(value as string);
                if (spValue.Url != null)
                {
                    fieldUrl.Text = spValue.Url;
                }
                else
                {
                    fieldUrl.Text = string.Empty;
                }
                if (spValue.Description != null)
                {
                    fieldDescription.Text = spValue.Description;
                }
                else
                {
                    fieldDescription.Text = string.Empty;
                }
            }
        }

        public bool Required
        {
            set
            {
                if (value)
                {
                    fielName.FontWeight = FontWeights.Bold;
                    fielReuquiredSign.Visibility = Visibility.Visible;
                }
                else
                {
                    fielName.FontWeight = FontWeights.Normal;
                    fielReuquiredSign.Visibility = Visibility.Collapsed;
                }
            }
            get
            {
                return fielName.FontWeight == FontWeights.Bold;
            }
        }
        public void ShowWarning()
        {
            // Uses the standard required-field text; the overload that takes text lets callers
            // show other messages in the same element, and HideWarning leaves the last text in
            // place.
            this.ShowWarning(FileUploader.Resources.RequiredFieldWarningLabel);
        }

        public void HideWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Collapsed;
        }


        public void ShowWarning(string text)
        {
            this.requiredFieldWarning.Text = text;
            this.requiredFieldWarning.Visibility = Visibility.Visible;
        }
        #endregion

        #region Helpers
        internal SPFieldUrlValue GetSPFieldUrlValueFromObject(object value)
        {
            SPFieldUrlValue urlValue;
            if (value is string)
            {
                urlValue = new SPFieldUrlValue((string)value);
            }
            else if (value is SPFieldUrlValue)
            {
                urlValue = (SPFieldUrlValue)value;
            }
            else
            {
                // Null, and any type other than string or SPFieldUrlValue, ends up here.
                throw new ArgumentNullException();
            }

            string url = urlValue.Url;
            if (string.IsNullOrEmpty(url))
            {
                // An empty address means there is no link, and this is signalled by null instead
                // of an exception.
                return null;
            }
            if (url.StartsWith(@"\\") || url.StartsWith("//"))
            {
                url = "file:" + url;
            }
            if (url.StartsWith("file:"))
            {
                url = url.Replace(@"\", "/");
            }
            urlValue.Url = url;
            // The address must have a listed scheme or start with a slash; because false is
            // passed, other relative addresses and addresses with unlisted schemes throw.
            if (!IsProtocolAllowed(url, false) && !url.StartsWith("/"))
            {
                throw new ArgumentException("InvalidUrl");
            }
            return urlValue;
        }


        public static bool IsProtocolAllowed(string fullOrRelativeUrl, bool allowRelativeUrl)
        {
            string[] allowedProtocols = new[] { 
                    "http://", "https://", "file://", @"file:\\", "ftp://", "mailto:", "news:", "nntp:", "rtsp://", "tel:" 
            };
            if ((fullOrRelativeUrl == null) || (fullOrRelativeUrl.Length <= 0))
            {
                // Null or empty input counts as relative, so the caller's flag decides the result.
                return allowRelativeUrl;
            }
            // Only the part before the first '?' is checked, so "page.aspx?a=b:c" has no colon
            // left and is treated as relative.
            fullOrRelativeUrl = fullOrRelativeUrl.Split(new[] { '?' })[0];
            if (fullOrRelativeUrl.IndexOf(':') == -1)
            {
                return allowRelativeUrl;
            }
            if (allowedProtocols != null)
            {
                fullOrRelativeUrl = fullOrRelativeUrl.ToLower(CultureInfo.InvariantCulture).TrimStart(new char[0]);
                foreach (string prefix in allowedProtocols)
                {
                    if (fullOrRelativeUrl.StartsWith(prefix))
                    {
                        return true;
                    }
                }
            }
            // Any scheme not in the list, such as "javascript:", returns false.
            return false;
        }
        #endregion
    }


}

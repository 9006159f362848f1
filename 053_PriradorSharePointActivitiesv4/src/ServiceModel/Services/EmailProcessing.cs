/*
 * Exposes two operations that build and send an email through the SharePoint site named in the
 * request. Each one validates the request, opens a PriradorSmtpClient for the site URL, and builds
 * a PriradorMailMessage bound to that client's site. It then copies body, subject and recipients,
 * attaches content chosen by whether a request field parses as an integer, and sends. The client
 * and the message are both disposed by nested using blocks. The message is disposed first, after
 * Send returns or throws.
 */
using Prirador.SharePoint.Activities.v4.Mail;
using Prirador.SharePoint.Activities.v4.ServiceModel.Contracts;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.EmailProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base;
using System.ServiceModel.Activation;
using System.Diagnostics.CodeAnalysis;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services
{
    /// <summary>
    /// Provides operations to send outgoing email
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class EmailProcessing : LicensedService, IEmailProcessing
    {
        /// <summary>
        /// Sends an email message with attachments.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void SendEmailWithAttachments(EmailWithAttachmentsModel postData)
        {
            // Validation runs before any SMTP client or site is opened, so a rejected request
            // touches nothing.
            ValidatePostData(postData);

            using (var client = new PriradorSmtpClient(postData.CurrentSiteURL))
            {
                // The message is built from client.Site, so it depends on the client staying open
                // until Send completes.
                using (var mail = new PriradorMailMessage(client.Site))
                {
                    mail.Body = postData.Body;
                    mail.Subject = postData.Subject;
                    mail.SetFrom(postData.From);
                    mail.SetTo(postData.To);
                    mail.SetCC(postData.CC);
                    mail.SetBBC(postData.BBC);
                    
                    int form;
                    // If Attachments parses as an integer, that number is used together with
                    // TargetList. For example, "42" calls SetAttachments(TargetList, 42). Any
                    // other text, such as "42;43" or a URL, is passed whole to the string
                    // overload.
                    bool isInt = int.TryParse(postData.Attachments, out form);

                    if (!isInt)
                    {
                        mail.SetAttachments(postData.Attachments);
                    }
                    else
                    {
                        mail.SetAttachments(postData.TargetList, form);
                    }

                    // Send happens inside both using blocks, so the site and message are still
                    // alive while sending.
                    client.Send(mail);
                }
            }
        }


        /// <summary>
        /// Sends an email with info path attachments.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void SendEmailWithInfoPathAttachments(EmailWithInfoPathAttachmentsModel postData)
        {
            ValidatePostData(postData);

            using (var client = new PriradorSmtpClient(postData.CurrentSiteURL))
            {
                using (var mail = new PriradorMailMessage(client.Site))
                {
                    mail.Body = postData.Body;
                    mail.Subject = postData.Subject;
                    mail.SetFrom(postData.From);
                    mail.SetTo(postData.To);
                    mail.SetCC(postData.CC);
                    mail.SetBBC(postData.BBC);

                    int form;
                    // Form selects the overload the same way as Attachments does in the method
                    // above. An integer such as "7" pairs with TargetList, and anything else is
                    // passed as the Form string.
                    bool isInt = int.TryParse(postData.Form, out form);
                    // Fields is split on semicolons with empty entries removed. For example,
                    // "Title;;Amount;" yields ["Title", "Amount"].
                    var fields = postData.Fields.Split(";".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);

                    if (!isInt)
                    {
                        mail.SetInfoPathAttachments(postData.Form, fields);
                    }
                    else
                    {
                        mail.SetInfoPathAttachments(postData.TargetList, form, fields);
                    }

                    client.Send(mail);
                }
            }
        }
    }
}

/*
 * Pairs a mail item with an ImapCommands value so both can be passed around together. The
 * two-argument constructor rejects a null for either, while the parameterless one leaves both
 * properties at their defaults for later assignment.
 */
using System;
using Prirador.SharePoint.IncomingEmail.Net.Mail;
using Microsoft.SharePoint;
using System.Xml.XPath;
using Microsoft.SharePoint.Utilities;
using System.Data;
using DataTable = System.Data.DataTable;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.IncomingEmail
{
    internal class MailCommandEnvelope
    {
        #region Properties

        public MailItem Message { get; set; }
        public ImapCommands Command { get; set; }
        #endregion

        #region Constructors

        public MailCommandEnvelope()
        {
        }

        public MailCommandEnvelope(ImapCommands command, MailItem message)
        {
            // The message is checked first, so when both arguments are null the exception names
            // message.
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            this.Message = message;
            this.Command = command;
        }

        #endregion
    }
}

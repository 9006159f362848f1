/*
 * Records one mail receive run: a start time set at construction, a completion time set by
 * CloseSession, the count of received emails and the exceptions collected along the way.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.IncomingEmail
{
    public class EmailHistorySession
    {
        /// <summary>
        /// Errors which has been occured while getting email.
        /// </summary>
        public List<Exception> Errors { get; private set; }

        public DateTime Started { get; private set; }
        /// <summary>
        /// Keeps its default value until CloseSession is called.
        /// </summary>
        public DateTime Completed { get; private set; }
        public int ReceivedEmails { get; set; }

        public EmailHistorySession()
        {
            Errors = new List<Exception>();
            Started = DateTime.Now;
        }

        public void CloseSession()
        {
            Completed = DateTime.Now;
        }
    }
}

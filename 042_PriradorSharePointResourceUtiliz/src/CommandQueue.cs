namespace Prirador.SharePoint.ResourceUtilizationView
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using Prirador.SharePoint.FileUploader.Services.Lists;

    /// <summary>Written from its caller (MainPage): list updates, in the order they were queued.</summary>
    internal class CommandQueue : List<UpdateCommand>
    {
    }

    /// <summary>
    /// Written from its caller (MainPage): one Method of an UpdateListItems batch, the list it goes to
    /// and the handler that reads its Result.
    /// </summary>
    internal class UpdateCommand
    {
        private static int lastMethodId;

        /// <summary>The ID of the next batch Method; each command's result is found by it.</summary>
        public static int NextMethodId()
        {
            return Interlocked.Increment(ref lastMethodId);
        }

        public AdditionalDataSource DataSource { get; set; }
        public string ListId { get; set; }
        public string RootFolder { get; set; }
        public XElement Method { get; set; }
        public int MethodId => (int)Method.Attribute("ID");
        public EventHandler<UpdateListItemsCompletedEventArgs> Completed { get; set; }

        /// <summary>The thread the completion is raised on (the UI's); null raises it at once.</summary>
        public Dispatcher Dispatcher { get; set; }

        /// <summary>Hands the batch's result to the command's handler, with the command as sender.</summary>
        public void RaiseCompleted(object sender, UpdateListItemsCompletedEventArgs e)
        {
            if (Completed == null)
                return;
            if (Dispatcher != null && !Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke(Completed, this, e);
            else
                Completed(this, e);
        }
    }
}

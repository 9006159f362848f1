/*
 * Wraps a task's XML element with its id and outline number, and relays list-item update
 * completions onto a chosen dispatcher. A static counter hands out increasing ids through
 * GetNextUpdateItemConverterId.
 */
using System;
using System.Xml.Linq;
using Prirador.SharePoint.GanttView.Services.Lists;
using System.Windows.Threading;

namespace Prirador.SharePoint.GanttView.ViewModels
{
    class TaskViewModel
    {
        private static long _updateItemConverterId = 0;
        public static long GetNextUpdateItemConverterId()
        {
            // Pre-increment, so the first id returned is 1.
            return ++_updateItemConverterId;
        }

        private string _taskId;
        public string TaskId
        {
            get { return _taskId; }
            set { _taskId = value; }
        }

        private XElement _taskElement;
        public XElement TaskElement
        {
            get { return _taskElement; }
            set { _taskElement = value; }
        }


        private string _outlineNumber;
        public string OutlineNumber
        {
            get { return _outlineNumber; }
            set { _outlineNumber = value; }
        }

        /// <summary>
        /// Empty when no element is set; otherwise the element's ID attribute, which then has to
        /// exist.
        /// </summary>
        public string TaskIdRefrence
        {
            get {

                if (_taskElement == null)
                {
                    return string.Empty;
                }
                return _taskElement.Attribute("ID").Value;
            }
        }
        private EventHandler<UpdateListItemsCompletedEventArgs> _listSourceUpdateItemCompleted;
        public EventHandler<UpdateListItemsCompletedEventArgs> ListSourceUpdateItemCompleted
        {
            get { return _listSourceUpdateItemCompleted; } 
            set { _listSourceUpdateItemCompleted = value; }
        }


        internal Dispatcher UpdateItemDispatcher { get; set; }
        /// <summary>
        /// Queues the callback on UpdateItemDispatcher, which must be set first; the handler is
        /// read when the queued call runs and receives this view model as sender.
        /// </summary>
        internal void _listSourceUpdateItemCompleted_UpdateItemCompleted(object sender, UpdateListItemsCompletedEventArgs e)
        {
            UpdateItemDispatcher.BeginInvoke(() =>
            {
                if (ListSourceUpdateItemCompleted != null)
                {
                    ListSourceUpdateItemCompleted(this, e);
                }
            });

        }
    }
}

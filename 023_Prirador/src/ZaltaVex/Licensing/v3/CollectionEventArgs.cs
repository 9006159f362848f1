/*
 * Event data for a collection change, carrying the action (add, remove or refresh) and the element
 * it affected. Both can be set after construction.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	public class CollectionEventArgs: EventArgs
	{
		private object _element = null;
		private CollectionChangeAction _action;
		
		public CollectionEventArgs()
		{
		}
		
		public CollectionEventArgs(CollectionChangeAction action, object element)
		{
			_element = element;
			_action = action;
		}
		
		public object Element
		{
			get { return _element; }
			set { _element = value; }
		}
		
		public CollectionChangeAction Action
		{
			get { return _action; }
			set { _action = value; }
		}
	}
}

using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Provides information about a change to a collection element.
	/// </summary>
	internal class CollectionEventArgs : EventArgs
	{
		private object _element;
		private CollectionChangeAction _action;

		/// <summary>
		/// Initializes a new instance of the <see cref="CollectionEventArgs"/> class.
		/// </summary>
		public CollectionEventArgs()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CollectionEventArgs"/> class.
		/// </summary>
		/// <param name="action">The action to associate with this instance.</param>
		/// <param name="element">The element to associate with this instance.</param>
		public CollectionEventArgs(CollectionChangeAction action, object element)
		{
			// Describes one change to a collection: the element involved and whether it was added,
			// removed or refreshed.
			_element = element;
			_action = action;
		}
	
		/// <summary>
		/// Gets or sets the element wrapped by the collection.
		/// </summary>
		/// <value>The element to wrap.</value>
		public object Element
		{
			get { return _element; }
			set { _element = value; }
		}

		/// <summary>
		/// Gets or sets the <see cref="CollectionChangeAction"/> for this instance.
		/// </summary>
		/// <value>One of the <see cref="CollectionChangeAction"/> values.</value>
		public CollectionChangeAction Action
		{
			get { return _action; }
			set { _action = value; }
		}
	}
}

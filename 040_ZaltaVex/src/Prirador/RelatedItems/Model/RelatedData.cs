/*
 * Describes a selectable entry by its Guid id and title, with a flag for selection.
 */
using System;

namespace Prirador.RelatedItems.Model
{
	public class RelatedData
	{
		public Guid Id { get; set; }
		public string Title { get; set; }
		public bool Selected { get; set; }
	}
}

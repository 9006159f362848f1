/*
 * Carries a loaded list of taxonomy term nodes to event handlers; the list is set once, at
 * construction.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Taxonomy.WebServices;

namespace Prirador.SharePoint.ResourceUtilizationView.Taxonomy
{
	public class TaxonomyValueLoadedEventArgs : EventArgs 
	{
		public List<TermNode> TermTree  { get; private set; }
		public TaxonomyValueLoadedEventArgs (List<TermNode> data)
		{
			TermTree = data;
		}
	}
}

/*
 * Plain holder for a name, a type and a value.
 */
using System;

namespace Prirador.SharePoint.WorkflowMonitor
{
	public class InitParameter
	{
		public string Name { get; set; }
		public string Type { get; set; }
		public string Value { get; set; }
	}
}

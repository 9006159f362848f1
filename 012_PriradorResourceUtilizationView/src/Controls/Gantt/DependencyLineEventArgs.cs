using System;
using Prirador.ResourceUtilization.View.Controls.Gantt;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
	/// <summary>
	/// Contains private data
	/// </summary>
	internal class DependencyLineEventArgs : EventArgs
	{
		/// <summary>
		/// Contains line created by user for dependency
		/// </summary>
		private GanttDependencyLine dependencyLine; 

		/// <summary>
		/// Carries the dependency line the user created; it can be set only at construction.
		/// </summary>
		internal DependencyLineEventArgs(GanttDependencyLine dependencyLine)
			: base()
		{
			this.DependencyLine = dependencyLine;
		}

		public GanttDependencyLine DependencyLine
		{
			get
			{
				return dependencyLine;
			}
			private set
			{
				dependencyLine = value;
			}
		}
	}
}

/*
 * Keeps an observable list of GanttDependencyView objects in step with the model's Dependencies
 * collection. The constructor builds one view per existing dependency and then subscribes to the
 * model's change events. A Reset rebuilds the whole list, removed dependencies are found by
 * reference and dropped, and added ones are wrapped and appended. Every view gets the task view
 * collection and parent control given to the constructor.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
	public class GanttDependencyViewCollection : ObservableCollection<GanttDependencyView>
	{
		private GanttTaskViewCollection _taskViews;
		private GanttControl _parentGanttControl;
		private GanttModel _ganttModel;

		public GanttDependencyViewCollection(GanttModel ganttModel, GanttTaskViewCollection taskViews, GanttControl parentGanttControl)
		{
			_taskViews = taskViews;
			_parentGanttControl = parentGanttControl;
			_ganttModel = ganttModel;

			Init(ganttModel);
			_ganttModel.Dependencies.CollectionChanged += new NotifyCollectionChangedEventHandler(Dependencies_CollectionChanged);
		}

		/// <summary>
		/// Linear scan comparing the wrapped Dependency by reference; returns -1 when no view wraps
		/// it.
		/// </summary>
		private int IndexOf(Dependency dep)
		{
			for (int i = 0; i < this.Count; i++)
			{
				if (this[i].Dependency == dep) return i;
			}
			return -1;
		}

		private void Init(GanttModel ganttModel)
		{
			this.Clear();
			foreach (Dependency dep in ganttModel.Dependencies)
			{
				this.Add(Create(dep));
			}
		}

		void Dependencies_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				Init(_ganttModel);
				return;
			}
			// Removals run before additions, so a Replace drops the old views and then appends the
			// new ones.
			if (e.OldItems != null)
			{
				int index;
				foreach (Dependency d in e.OldItems)
				{
					index = IndexOf(d);
					if (index != -1)
					{
						this.RemoveAt(index);
					}
				}
			}
			if (e.NewItems != null)
			{
				foreach (Dependency d in e.NewItems)
				{
					// Appended at the end rather than at e.NewStartingIndex, so the view order can
					// differ from the model order after an insert.
					this.Add(Create(d));
				}
			}
		}

		private GanttDependencyView Create(Dependency d)
		{
			return new GanttDependencyView(d, _taskViews, _parentGanttControl);
		}
	}
}

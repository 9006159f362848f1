/*
 * Keeps one GanttDependencyView for each dependency in the model. It builds views for the existing
 * dependencies at construction, then mirrors the model's Dependencies collection through its
 * CollectionChanged event. Every view gets the task view collection and control passed in here.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Prirador.ResourceUtilization.View.Controls.Gantt.Data;

namespace Prirador.ResourceUtilization.View.Controls.Gantt {
	public class GanttDependencyViewCollection : ObservableCollection<GanttDependencyView> {
		private GanttTaskViewCollection _ganttTaskViewCollection;
		private GanttControl _ganttControl;
		private GanttModel _model;

		public GanttDependencyViewCollection(GanttModel model, GanttTaskViewCollection ganttTaskViewCollection, GanttControl ganttControl) {
			_ganttTaskViewCollection = ganttTaskViewCollection;
			_ganttControl = ganttControl;
			_model = model;
			foreach (var dependency in model.Dependencies) {
				Add(CreateDependencyView(dependency));
			}
			_model.Dependencies.CollectionChanged += Task_CollectionChanged;
		}


		/// <summary>
		/// Searches the views in order, comparing each Dependency by equality, and returns -1 when
		/// no view wraps the dependency so the removal step skips it.
		/// </summary>
		private int IndexOfDependencyView(Dependency dependency) {
			for (var i = 0; i < Count; i++) {
				if (this[i].Dependency == dependency) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Removals are handled before additions so a Replace drops the old view before the new one
		/// is appended. A Reset carries no old items, so all views are rebuilt from the model.
		/// </summary>
		private void Task_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			if (e.Action == NotifyCollectionChangedAction.Reset) {
				Clear();
				foreach (var dependency in _model.Dependencies) {
					Add(CreateDependencyView(dependency));
				}
			}
			if (e.OldItems != null) {
				foreach (Dependency dependency in e.OldItems) {
					var oldIndex = IndexOfDependencyView(dependency);
					if (oldIndex != -1) {
						RemoveAt(oldIndex);
					}
				}
			}
			if (e.NewItems != null) {
				foreach (Dependency dependency in e.NewItems) {
					Add(CreateDependencyView(dependency));
				}
			}
		}

		/// <summary>
		/// Views are built in this one place, so both construction and change handling give them
		/// the same task collection and control.
		/// </summary>
		private GanttDependencyView CreateDependencyView(Dependency dependency)
		{
			return new GanttDependencyView(dependency, _ganttTaskViewCollection, _ganttControl);
		}
	}
}

using System;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
	/// <summary>
	/// Описание рабочего времени в календаре занятости.
	/// </summary>
	public class WorkDayWorkingTime
	{
		private TimeSpan from;
		private TimeSpan to;
		
		protected WorkDayWorkingTime()
		{
		}
		
		#region Динамические свойства
		
		/// <summary>
		/// Время начала рабочего интервала.
		/// </summary>
		public TimeSpan From 
		{ 
			get { return from; } 
			protected set { from = value; } 
		}
		
		/// <summary>
		/// Время конца рабочего интервала.
		/// </summary>
		public TimeSpan To 
		{ 
			get { return to; } 
			protected set { to = value; }
		}
		#endregion
        
		public WorkDayWorkingTime(TimeSpan from, TimeSpan to) 
		{
			this.From = from;
			this.To = to;
		}

        /// <summary>
        /// The clone is always a base WorkDayWorkingTime, even when called on a subclass.
        /// </summary>
        public WorkDayWorkingTime Clone()
        {
            return new WorkDayWorkingTime(this.From, this.To);
        }
	}
}

using System;
using System.Collections.ObjectModel;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
    public class TaskInfoIntervalCollection : ObservableCollection<TaskInfoInterval>
    {
        public TaskInfoIntervalCollection()
        {
            // Sample data: two tasks five days apart, both starting relative to the current clock,
            // so their times differ on every construction.
            TaskInfoInterval t1 = new TaskInfoInterval();
            t1.ID = 1;
            t1.Name = "Task1";
            t1.StartTime = DateTime.Now;
            this.Add(t1);

            TaskInfoInterval t2 = new TaskInfoInterval();
            t2.ID = 2;
            // Both samples carry the same Name and differ only in ID and start time.
            t2.Name = "Task1";
            t2.StartTime = DateTime.Now.AddDays(5);
            this.Add(t2);
        }
    }
}

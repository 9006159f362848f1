/*
 * Holds TaskInfo items and fills itself on construction with two entries, IDs 1 and 2, whose start
 * times are the current time and five days later.
 */
using System;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    public class TaskInfoIntervalCollection : ObservableCollection<TaskInfo>
    {
        public TaskInfoIntervalCollection()
        {
            TaskInfo t1 = new TaskInfo();
            t1.ID = 1;
            t1.Name = "Task1";
            t1.StartTime = DateTime.Now;
            this.Add(t1);

            TaskInfo t2 = new TaskInfo();
            t2.ID = 2;
            t2.Name = "Task1";
            t2.StartTime = DateTime.Now.AddDays(5);
            this.Add(t2);
        }
    }
}

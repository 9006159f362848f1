// Stand-in for the MMC 3.0 SDK (Microsoft.ManagementConsole.dll), which no registry serves: a snap-in's scope node,
// its form view and the WinForms control the view shows, put in a Form where MMC would put it in its result pane. Not the MMC.
using System;
using System.Windows.Forms;

namespace Microsoft.ManagementConsole
{
    /// <summary>A node of the snap-in's tree.</summary>
    public class ScopeNode
    {
        public string DisplayName { get; set; }
    }

    /// <summary>A view that shows a WinForms control for its scope node.</summary>
    public class FormView
    {
        public ScopeNode ScopeNode { get; private set; }

        /// <summary>MMC's part: makes the node's view and its control, initializes the control and shows it in a window.</summary>
        public static Form Show(ScopeNode node, Type viewType, Type controlType)
        {
            var view = (FormView)Activator.CreateInstance(viewType);
            view.ScopeNode = node;
            var control = (Control)Activator.CreateInstance(controlType);
            ((IFormViewControl)control).Initialize(view);
            var form = new Form { Text = node.DisplayName, Width = 560, Height = 460 };
            form.Controls.Add(control);
            form.Show();
            return form;
        }
    }

    /// <summary>The control of a form view; MMC initializes it with its view.</summary>
    public interface IFormViewControl
    {
        void Initialize(FormView view);
    }
}

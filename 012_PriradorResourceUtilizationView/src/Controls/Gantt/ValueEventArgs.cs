using System;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt {
    class ValueEventArgs : EventArgs {
        public ValueEventArgs(object value) {
            this.Value = value;
        }
        public object Value { get; private set; }
    }
}

/*
 * Designer half of the partial activity: InitializeComponent, called by the constructor, only
 * assigns the activity Name.
 */
#pragma warning disable 1591

namespace Prirador.Sharepoint.Activities {
    public partial class FormatFieldValue 
      {
        #region Activity Designer generated code

        #region InitializeComponent

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "FormatFieldValue";
        }


        #endregion

        #endregion
    }
}

#pragma warning restore 1591

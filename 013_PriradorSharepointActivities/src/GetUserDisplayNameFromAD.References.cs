/*
 * Designer half of the partial activity: InitializeComponent, called by the constructor, only sets
 * the Name property.
 */
#pragma warning disable 1591

namespace Prirador.Sharepoint.Activities {
    public partial class GetUserDisplayNameFromAD 
      {
        #region Activity Designer generated code

        #region InitializeComponent

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "GetUserDisplayNameFromAD";
        }


        #endregion

        #endregion
    }
}

#pragma warning restore 1591

/*
 * Wraps one field editor in a frame with an icon, a title and up, down and delete buttons, which
 * remove the frame from its parent's control collection or move it among its siblings. In OnLoad
 * it picks the icon, the title and the editor template from FieldMask.EditorType, loads that
 * editor, and names it "field" plus the frame's own ID. When LoadPropperty is set, it also hands
 * the mask to the editor. GetEditorMask finds the editor again by that ID and asks it for a
 * MaskDescriptor. FieldMask must be set before OnLoad runs.
 */
namespace Prirador.CustomMask
{
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public class FieldEditorContainer : UserControl
    {
        private bool _isNew = false;
        protected Image imgContainerIco;
        protected Label lblContainerTitle;
        protected ImageButton btnUp;
        protected ImageButton btnDown;
        protected ImageButton btnDel;
        protected PlaceHolder phEditorControl1;

        private MaskDescriptor _fieldMask;
        public MaskDescriptor FieldMask { get { return _fieldMask; } set { _fieldMask = value; } }

        /// <summary>
        /// These pass straight through to the buttons, so they work only once the child controls
        /// exist.
        /// </summary>
        public bool ShowBtnUp { get { return this.btnUp.Visible; } set { this.btnUp.Visible = value; } }
        public bool ShowBtnDown { get { return this.btnDown.Visible; } set { this.btnDown.Visible = value; } }

        protected override void OnInit(EventArgs e)
        {
            this.btnUp.Click += btnUp_Click;
            this.btnDown.Click += btnDown_Click;
            this.btnDel.Click += btnDel_Click;
        }

        void btnDel_Click(object sender, ImageClickEventArgs e)
        {
            this.Parent.Controls.Remove(this);
        }

        void btnUp_Click(object sender, ImageClickEventArgs e)
        {
            // The parent is cast to PlaceHolder, so the frame must sit directly inside one.
            var container = (PlaceHolder)this.Parent;
            var indx = container.Controls.IndexOf(this) - 1;
            // From index 2 the frame moves to 1; at index 0 indx is -1 and nothing moves.
            if (indx >= 0)
            {
                container.Controls.Remove(this);
                container.Controls.AddAt(indx, this);
            }
        }

        void btnDown_Click(object sender, ImageClickEventArgs e)
        {
            var container = (PlaceHolder)this.Parent;
            // Rather than moving itself, the frame lifts the next sibling into its own old slot;
            // with three frames and this one at 1, the frame at 2 goes to 1 and this one ends at
            // 2. At the last index nothing moves.
            var indx = container.Controls.IndexOf(this) + 1;
            if (indx < container.Controls.Count)
            {
                var control = (FieldEditorContainer)container.Controls[indx];
                container.Controls.Remove(control);
                container.Controls.AddAt(indx - 1, control);
            }
        }

        public bool IsNew { get { return _isNew; } set { _isNew = value; } }

        protected override void OnLoad(EventArgs e)
        {
            this.imgContainerIco.ImageUrl = Extensions.GetEditorIconPath(FieldMask.EditorType);
            this.lblContainerTitle.Text = Extensions.GetEditorDisplayName(FieldMask.EditorType);

            var editor = (FieldEditorBase)this.LoadControl(Extensions.GetEditorTemplatePath((FieldMask.EditorType)));
            // The ID derived from this frame's ID is what GetEditorMask later passes to
            // FindControl.
            editor.ID = "field" + this.ID;
            // LoadPropperty both fills the editor and sets its IsNew flag, so the editor's OnLoad
            // copies those values into its controls.
            if (FieldMask.LoadPropperty)
            {
                editor.LoadProperties(FieldMask);
                editor.IsNew = true;
            }

            // The frame's IsNew can only switch the editor's flag on, never off.
            if (IsNew)
            {
                editor.IsNew = IsNew;
            }
            // The editor is added last, so LoadProperties and IsNew are already set when its own
            // lifecycle catches up and its OnLoad runs.
            this.phEditorControl1.Controls.Add(editor);           
        }

        internal MaskDescriptor GetEditorMask()
        {
            var editor = (FieldEditorBase)this.FindControl("field" + this.ID);

            return editor.GetMaskValue();
        }

        /// <summary>
        /// Leaves the frame fixed in place, with no way to move or delete it.
        /// </summary>
        internal void hideButtons()
        {  
            this.btnDel.Visible = false;
            this.btnUp.Visible = false;
            this.btnDown.Visible = false;
        }
    }
}

/*
 * User control inside the editor part that edits one Settings object. OnLoad fills the list
 * dropdown once with the web's non-hidden lists, sorted by title. It then either creates fresh
 * Settings or pushes the existing Config into the controls. SetData copies Settings into the
 * controls and SaveSettings copies them back. The editor part sets Config and calls SetData when
 * syncing, and calls SaveSettings before reading Config when applying changes.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.MediaPlayer
{
    public class VisualEditor : System.Web.UI.UserControl
    {
        protected DropDownList ddlListSource;
        protected DropDownList ddlImage;
        protected RadioButtonList rdbListSize;
        protected CheckBox chbAutoHideRestored;
        protected CheckBox chbAutoHidefull;
        protected TextBox txbVolume;
        protected CheckBox chbRemoveControl;
        protected CheckBox chbFree;
        protected CheckBox chbNoFullSize;
        protected CheckBox chbNoVolume;

        Settings _config;

        public Settings Config
        {
            get
            {
                return _config;
            }
            set
            {
                this._config = value;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The dropdown is filled only when empty, so items restored on postback are not added
            // a second time.
            if (ddlListSource.Items.Count == 0)
            {
                FillData(ddlListSource);
            }

            // With no Config, fresh defaults are created so that SaveSettings always has an object
            // to write into.
            if (Config == null)
            {
                _config = new Settings();
            }
            else
            {
                SetData();
            }
        }

        internal void SetData()
        {
            if (!string.IsNullOrEmpty(_config.SourceListId))
            {
                // If the saved list is not among the items, for example because it was deleted,
                // the selection is left unchanged.
                ListItem firstListItem = ddlListSource.Items.FindByValue(_config.SourceListId);
                if (firstListItem != null)
                {
                    firstListItem.Selected = true;
                }
            }

            // Assigning a value that is not among the radio list's items throws
            // ArgumentOutOfRangeException.
            rdbListSize.SelectedValue = _config.Size;
            chbAutoHideRestored.Checked = _config.AutoHideRestored;
            chbAutoHidefull.Checked = _config.AutoHideFull;
            chbRemoveControl.Checked = _config.RemoveControl;
            chbFree.Checked = _config.Free;
            chbNoFullSize.Checked = _config.NoFullSize;
            chbNoVolume.Checked = _config.NoVolume;
        }

        internal void SaveSettings()
        {
            // Empty when nothing is selected. The player then builds no playlist.
            _config.SourceListId = ddlListSource.SelectedValue;
            _config.Size = rdbListSize.SelectedValue;
            _config.AutoHideRestored = chbAutoHideRestored.Checked;
            _config.AutoHideFull = chbAutoHidefull.Checked;
            _config.RemoveControl = chbRemoveControl.Checked;
            _config.Free = chbFree.Checked;
            _config.NoFullSize = chbNoFullSize.Checked;
            _config.NoVolume = chbNoVolume.Checked;

        }

        /// <summary>
        /// Hidden lists are excluded. Each item shows the list title and carries the list ID as
        /// Guid text, which is what SourceListId stores and SetData matches.
        /// </summary>
        private void FillData(DropDownList ddlDataList)
        {
            var collWeb = SPContext.Current.Web.Lists;
            var collection = (from SPList lst in collWeb
                              where !lst.Hidden
                              select new
                              {
                                  Name = lst.Title,
                                  Value = lst.ID.ToString()
                              }).OrderBy(el => el.Name);
            foreach (var item in collection)
            {
                ddlDataList.Items.Add(new ListItem(item.Name, item.Value));
            }
        }

    }
}

/*
 * Serializable bag of player options that is stored with the web part and edited by VisualEditor.
 * The constructor sets Size to "Medium"; every other value starts null or false.
 */
using System;
namespace Prirador.MediaPlayer
{
    [Serializable]
    public class Settings
    {
        public string SourceListId { get; set; }
        public string Size { get; set; }
        public bool AutoHideRestored { get; set; }
        public bool AutoHideFull { get; set; }
        public bool RemoveControl { get; set; }
        public bool Free { get; set; }
        public bool NoFullSize { get; set; }
        public bool NoVolume { get; set; }

        public Settings()
        {
            this.Size = "Medium";
        }
    }
}

/*
 * Serializable description of one mask segment: its editor type plus the settings the editors
 * read, such as text, pattern, date and number formats, and the source column, site and list
 * names. CustomMaskField.CustomProperty stores a list of these, and CustomMaskFieldControl
 * deserializes it.
 */
using System;

namespace Prirador.CustomMask
{
    [Serializable]
    public class MaskDescriptor
    {
        private FieldEditorTypeEnum _editorType;
        public Guid Uid { get; set; }
        public FieldEditorTypeEnum EditorType
        {
            get { return _editorType; }
            set { _editorType = value; }
        }
        public bool LoadPropperty;

        /// <summary>
        /// This constructor leaves LoadPropperty false and EditorType at its default value. Both
        /// constructors assign a new Uid.
        /// </summary>
        public MaskDescriptor()
        {
            Uid = Guid.NewGuid();
        }

        public MaskDescriptor(FieldEditorTypeEnum editorType)
        {
            Uid = Guid.NewGuid();
            LoadPropperty = true;
            _editorType = editorType;
        }

        public bool Editable { get; set; }
        public bool AutoIncrement { get; set; }
        public Int32 MaxLength { get; set; }
        public string Format { get; set; }
        public string Text { get; set; }
        public string TextColor { get; set; }
        public string TextPattern { get; set; }
        public string DateTimeFormat { get; set; }
        public string DateTimeCustomFormat { get; set; }
        public string ExistingColumnName { get; set; }
        public string SiteName { get; set; }
        public string ListName { get; set; }
        public Int32 TextBoxWidth { get; set; }
        public Int32 Number { get; set; }
    }
}

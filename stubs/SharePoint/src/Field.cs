// Stand-in for SharePoint's fields, views, folders and files: in memory. Not SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8,
        Number = 9, Currency = 10, URL = 11, Computed = 12, Threading = 13, Guid = 14, MultiChoice = 15, GridChoice = 16,
        Calculated = 17, File = 18, Attachments = 19, User = 20, Recurrence = 21, CrossProjectLink = 22, ModStat = 23,
        Error = 24, ContentTypeId = 25, PageSeparator = 26, ThreadIndex = 27, WorkflowStatus = 28, AllDayEvent = 29,
        WorkflowEventType = 30, Geolocation = 31, OutcomeChoice = 32
    }

    public static partial class SPBuiltInFieldId
    {
        public static readonly Guid ID = new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1");
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
        public static readonly Guid Created = new Guid("8c06beca-0777-48f7-91c7-6da68bc07b69");
        public static readonly Guid Modified = new Guid("28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f");
        public static readonly Guid Author = new Guid("1df5e554-ec7e-46a6-901d-d85a3881cb18");
        public static readonly Guid Editor = new Guid("d31655d1-1d5b-4511-95a1-7a09e9b75bf2");
        public static readonly Guid FileLeafRef = new Guid("8553196d-ec8d-4564-9861-3dbe931050c8");
        public static readonly Guid FileRef = new Guid("94f89715-e097-4e8b-ba79-ea02aa8b7adb");
        public static readonly Guid ContentTypeId = new Guid("03e45e84-1992-4d42-9116-26f756012634");
        public static readonly Guid FSObjType = new Guid("30bb605f-5bae-48fe-b4e3-1f81d9772af9");
        public static readonly Guid UniqueId = new Guid("4b7403de-8d94-43e8-9f0f-137a3e298126");
        public static readonly Guid Edit = new Guid("503f1caa-358e-4918-9094-4a2cdc4bc034");
        public static readonly Guid LinkTitle = new Guid("82642ec8-ef9b-478f-acf9-31f7d45fbc31");
        public static readonly Guid DocIcon = new Guid("081c6e4c-5c14-4f20-b23e-1a71ceb6a67c");
    }

    public partial class SPField
    {
        public SPField(SPFieldCollection fields, string fieldName) : this(fields, SPFieldType.Text, fieldName) { }

        public SPField(SPFieldCollection fields, string typeName, string displayName)
            : this(fields, (SPFieldType)Enum.Parse(typeof(SPFieldType), typeName, true), displayName) { }

        internal SPField(SPFieldCollection fields, SPFieldType type, string name)
        {
            ParentList = fields == null ? null : fields.List;
            Type = type;
            InternalName = StaticName = name;
            Title = name;
            Id = Guid.NewGuid();
        }

        public SPList ParentList { get; }
        public Guid Id { get; set; }
        public string InternalName { get; internal set; }
        public string StaticName { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public SPFieldType Type { get; set; }
        public string TypeAsString { get { return Type.ToString(); } }
        public bool Hidden { get; set; }
        public bool Required { get; set; }
        public bool ReadOnlyField { get; set; }
        public virtual string DefaultValue { get; set; }
        public string Group { get; set; }
        public string SchemaXml { get; set; }
        public List<string> Choices { get; } = new List<string>();
        public string LookupList { get; set; }
        public string LookupField { get; set; }

        public virtual object GetFieldValue(string value) { return value; }
        public virtual string GetFieldValueAsText(object value) { return value == null ? "" : value.ToString(); }
        public virtual void Update() { }
        public void Delete() { ParentList.Fields.Remove(this); }
    }

    public enum SPAddFieldOptions { Default = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32 }

    public partial class SPFieldCollection : List<SPField>
    {
        internal SPFieldCollection(SPList list) { List = list; }

        public SPList List { get; }

        public SPField this[string displayName] { get { return this.FirstOrDefault(f => f.Title == displayName) ?? GetFieldByInternalName(displayName); } }
        public SPField this[Guid id] { get { return this.FirstOrDefault(f => f.Id == id) ?? throw new ArgumentException("Value does not fall within the expected range."); } }

        public bool ContainsField(string name) { return this.Any(f => f.InternalName == name || f.Title == name); }
        public bool Contains(Guid id) { return this.Any(f => f.Id == id); }
        public SPField GetField(string name) { return this[name]; }
        public SPField GetFieldByInternalName(string name) { return TryGetFieldByStaticName(name) ?? throw new ArgumentException("Field '" + name + "' does not exist."); }
        public SPField TryGetFieldByStaticName(string name)
        {
            return this.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase))
                ?? this.FirstOrDefault(f => string.Equals(f.StaticName, name, StringComparison.OrdinalIgnoreCase));
        }

        public string Add(string name, SPFieldType type, bool required)
        {
            // The name is used as the internal name exactly as given, and a second field with the
            // same name is simply appended. SharePoint rejects duplicate names and encodes
            // characters such as spaces (_x0020_) in internal names.
            var field = Create(type, name);
            field.Required = required;
            Add(field);
            return name;
        }

        /// <summary>Adds a field from its schema XML (Name, DisplayName, Type, ID, Required, Hidden, CHOICES).</summary>
        public string AddFieldAsXml(string schemaXml) { return AddFieldAsXml(schemaXml, false, SPAddFieldOptions.Default); }

        public string AddFieldAsXml(string schemaXml, bool addToDefaultView, SPAddFieldOptions options)
        {
            // addToDefaultView and options are ignored in this stub, while SharePoint uses them to
            // add the field to the default view and to content types. A field whose name is
            // already present is appended again here rather than refused.
            var x = XElement.Parse(schemaXml);
            var name = (string)x.Attribute("Name") ?? (string)x.Attribute("StaticName") ?? (string)x.Attribute("DisplayName");
            SPFieldType type;
            var typeName = (string)x.Attribute("Type") ?? "Text";
            var field = Enum.TryParse(typeName, true, out type) ? Create(type, name) : CreateCustom(typeName, name) ?? Create(SPFieldType.Text, name);
            if (field is SPFieldLookup) ((SPFieldLookup)field).AllowMultipleValues = string.Equals((string)x.Attribute("Mult"), "TRUE", StringComparison.OrdinalIgnoreCase);
            field.Title = (string)x.Attribute("DisplayName") ?? name;
            field.StaticName = (string)x.Attribute("StaticName") ?? name;
            field.Required = string.Equals((string)x.Attribute("Required"), "TRUE", StringComparison.OrdinalIgnoreCase);
            field.Hidden = string.Equals((string)x.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase);
            field.ReadOnlyField = string.Equals((string)x.Attribute("ReadOnly"), "TRUE", StringComparison.OrdinalIgnoreCase);
            field.LookupList = (string)x.Attribute("List");
            field.LookupField = (string)x.Attribute("ShowField");
            field.SchemaXml = schemaXml;
            if (x.Attribute("ID") != null) field.Id = new Guid((string)x.Attribute("ID"));
            var choices = x.Element("CHOICES");
            if (choices != null) field.Choices.AddRange(choices.Elements("CHOICE").Select(c => c.Value));
            if (x.Element("Default") != null) field.DefaultValue = x.Element("Default").Value;
            Add(field);
            return field.InternalName;
        }

        public void Delete(string name) { Remove(GetFieldByInternalName(name)); }

        /// <summary>A registered custom field type (14\TEMPLATE\XML\fldtypes*.xml): its FieldTypeClass, made with (fields, type name, display name).</summary>
        private SPField CreateCustom(string typeName, string name)
        {
            var folder = Utilities.SPUtility.GetGenericSetupPath(@"TEMPLATE\XML");
            var fieldClass = !Directory.Exists(folder) ? null : Directory.GetFiles(folder, "fldtypes*.xml").SelectMany(f => XElement.Load(f).Elements("FieldType"))
                .Where(t => t.Elements("Field").Any(f => (string)f.Attribute("Name") == "TypeName" && f.Value == typeName))
                .SelectMany(t => t.Elements("Field").Where(f => (string)f.Attribute("Name") == "FieldTypeClass").Select(f => f.Value)).FirstOrDefault();
            var fieldType = fieldClass == null ? null : Type.GetType(fieldClass, false);
            return fieldType == null ? null : (SPField)Activator.CreateInstance(fieldType, this, typeName, name);
        }

        /// <summary>Makes the typed field class of a field type (SPFieldText, SPFieldNumber ...) where this stand-in has one.</summary>
        private SPField Create(SPFieldType type, string name)
        {
            var typed = typeof(SPField).Assembly.GetType("Microsoft.SharePoint.SPField" + (type == SPFieldType.Note ? "MultiLineText" : type == SPFieldType.URL ? "Url" : type.ToString()));
            var constructor = typed == null ? null : typed.GetConstructor(new[] { typeof(SPFieldCollection), typeof(string) });
            return constructor == null ? new SPField(this, type, name) : (SPField)constructor.Invoke(new object[] { this, name });
        }
    }

    public partial class SPView
    {
        internal SPView(SPList list, string title) { ParentList = list; Title = title; ID = Guid.NewGuid(); }
        public SPList ParentList { get; }
        public Guid ID { get; }
        public string Title { get; set; }
        public string Query { get; set; } = "";
        public uint RowLimit { get; set; }
        public bool DefaultView { get; set; }
        public bool Hidden { get; set; }
        public List<string> ViewFields { get; } = new List<string>();
        /// <summary>
        /// This stub builds the URL from the view's title, so "All Items" gives "All Items.aspx"
        /// under Lists/ even for a library. SharePoint uses the view's own page file, such as
        /// AllItems.aspx, which in a library lies under Forms.
        /// </summary>
        public string Url { get { return "Lists/" + ParentList.RootFolder.Name + "/" + Title + ".aspx"; } }
        public void Update() { }
    }

    public partial class SPViewCollection : List<SPView>
    {
        private readonly SPList list;
        internal SPViewCollection(SPList list) { this.list = list; Add(new SPView(list, "All Items") { DefaultView = true, RowLimit = 30 }); }

        public SPView this[string title] { get { return this.FirstOrDefault(v => v.Title == title) ?? throw new ArgumentException("View does not exist."); } }
        public SPView this[Guid id] { get { return this.FirstOrDefault(v => v.ID == id) ?? throw new ArgumentException("View does not exist."); } }

        public SPView Add(string title, System.Collections.Specialized.StringCollection fields, string query, uint rowLimit, bool paged, bool makeDefault)
        {
            // paged is ignored here, while SharePoint stores it as the view's Paged setting.
            var view = new SPView(list, title) { Query = query, RowLimit = rowLimit, DefaultView = makeDefault };
            if (fields != null) view.ViewFields.AddRange(fields.Cast<string>());
            if (makeDefault) { foreach (var v in this) v.DefaultView = false; Insert(0, view); } else Add(view);
            return view;
        }
    }

    public partial class SPFolder
    {
        internal SPFolder(SPList list, string name) { ParentList = list; Name = name; }
        public SPList ParentList { get; }
        /// <summary>The web whose root folder this is (a folder in no list).</summary>
        internal SPWeb PageWeb { get; set; }
        public string Name { get; set; }
        public Hashtable Properties { get; } = new Hashtable();
        public string Url { get { return ParentList.BaseType == SPBaseType.DocumentLibrary ? Name : "Lists/" + Name; } }
        public string ServerRelativeUrl { get { return ParentList.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }
        public SPFileCollection Files { get { return new SPFileCollection(this); } }
        public void Update() { }
    }

    public partial class SPFile
    {
        private byte[] content;
        internal SPFile(SPListItem item, string name, byte[] content) { Item = item; Name = name; this.content = content; }
        public SPListItem Item { get; }
        /// <summary>A page of a web that lies in no list (a list's forms): its web and web-relative path.</summary>
        internal SPWeb PageWeb { get; set; }
        internal string PagePath { get; set; }
        public string Name { get; }
        public long Length { get { return content.Length; } }
        public string Url { get { return Item == null ? PagePath : Item.ParentList.RootFolder.Url + "/" + Name; } }
        public string ServerRelativeUrl { get { return Item == null ? PageWeb.ServerRelativeUrl.TrimEnd('/') + "/" + PagePath : Item.ParentList.RootFolder.ServerRelativeUrl + "/" + Name; } }
        public byte[] OpenBinary() { return (byte[])content.Clone(); }
        public Stream OpenBinaryStream() { return new MemoryStream(content, false); }
        public void SaveBinary(byte[] data) { content = (byte[])data.Clone(); if (Item != null) Item.Update(); }
        public void Delete() { Item.Delete(); }
    }

    public partial class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPFolder folder;
        internal SPFileCollection(SPFolder folder) { this.folder = folder; }

        public int Count { get { return this.Count(); } }

        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            // Only the last path segment is used, so a URL that names a subfolder still puts the
            // file straight into this folder. SharePoint places the file in the folder that the
            // URL names.
            var name = urlOfFile.Substring(urlOfFile.LastIndexOf('/') + 1);
            var existing = this.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                if (!overwrite) throw new SPException("A file with the name " + name + " already exists.");
                existing.SaveBinary(file);
                return existing;
            }
            if (folder.ParentList == null)
            {
                var page = new SPFile(null, name, (byte[])file.Clone()) { PageWeb = folder.PageWeb, PagePath = name };
                folder.PageWeb.Pages.Add(page);
                return page;
            }
            var item = folder.ParentList.AddItem();
            item["FileLeafRef"] = name;
            item.File = new SPFile(item, name, (byte[])file.Clone());
            item.Update();
            return item.File;
        }

        public SPFile Add(string urlOfFile, Stream stream, bool overwrite)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return Add(urlOfFile, buffer.ToArray(), overwrite);
        }

        public SPFile this[string name] { get { return this.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("File not found."); } }

        public IEnumerator<SPFile> GetEnumerator() { return (folder.ParentList == null ? folder.PageWeb.Pages : folder.ParentList.Items.Where(i => i.File != null).Select(i => i.File)).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

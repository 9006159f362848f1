/*
 * Drives the Custom Mask field, its editors, its settings controls and its event receivers against
 * the in-process SharePoint host. Every test calls Start first, which starts the host afresh and
 * sets HttpContext.Current and SPContext.Current for the controls and receivers to read. The
 * helpers put controls onto a page, create their declared child controls by reflection, and reach
 * private fields and methods. MaskField builds the same serialized mask that the preview, the
 * receivers and the storage list all consume, so its two descriptors fix the expected INV-0001
 * strings. Parallel runs are turned off because the host and both contexts are process-wide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.Licensing.Registration;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.CustomMask.Tests
{
    /// <summary>
    /// The Custom Mask jobs on the host's farm. The licence check refuses here: the receivers do nothing and the
    /// controls show the notice; the jobs are then tried behind the check, through the code that runs after it.
    /// </summary>
    public class CustomMaskTests
    {
        /// <summary>
        /// Goes four folders up from the test binaries and then into stubs/Host; the host runtime
        /// starts on this root, and .appPath points at it.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        /// <summary>
        /// Public and non-public instance members, so the helpers can reach the private fields and
        /// protected handlers that markup and the page lifecycle would otherwise drive.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// The storage list is found by this title on the root web; activation creates it, and
        /// registering a column adds one row to it.
        /// </summary>
        private const string Storage = "Prirador Custom Identifier Storage list";

        /// <summary>The farm started afresh, a request to the Settings page of a new list "Orders" (Title, Customer).</summary>
        private static SPList Start()
        {
            // The tests rely on a fresh farm each time. For example, they call Items.Single() on
            // the storage list and expect exactly the one row their own step wrote.
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // HttpRuntime takes the application's virtual and physical roots from these AppDomain
            // data keys, so path code works without IIS. The trailing separator marks the physical
            // path as a folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            // Lists.Add returns the new list's Guid, which the indexer then resolves to the
            // SPList.
            var list = web.Lists[web.Lists.Add("Orders", "", SPListTemplateType.GenericList)];
            list.Fields.Add("Customer", SPFieldType.Text, false);
            // The request targets the Settings page and carries the list's ID as the List
            // parameter. The response writes into a discarded StringWriter.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/15/Prirador.CustomMask/Settings.aspx", "List=" + list.ID), new HttpResponse(new StringWriter()));
            // List is set on the context, so code that reads the current list gets Orders.
            SPContext.Current = new SPContext(HostRuntime.Site, web) { List = list };
            return list;
        }

        /// <summary>
        /// Hosts a control under a fresh Page whose private _context is the current HttpContext, so
        /// the page has a context without running a request. Event validation is off, so raising a
        /// postback event by hand is accepted.
        /// </summary>
        private static T OnPage<T>(T control) where T : Control
        {
            var page = new Page { EnableEventValidation = false };
            typeof(Page).GetField("_context", Members).SetValue(page, HttpContext.Current);
            page.Controls.Add(control);
            return control;
        }

        /// <summary>Gives a control the child controls its markup declares (each unset field of a control type).</summary>
        private static T Declare<T>(T control) where T : Control
        {
            // Walks the base-type chain from the control's own type and stops at the first type
            // from System.Web's assembly, so only the product's own fields are filled. For
            // example, a null Button field btnOK on SettingsControl gets a new Button with ID
            // btnOK added as a child.
            for (var type = control.GetType(); type.Assembly != typeof(Control).Assembly; type = type.BaseType)
                foreach (var field in type.GetFields(Members | BindingFlags.DeclaredOnly))
                    if (typeof(Control).IsAssignableFrom(field.FieldType) && !field.FieldType.IsAbstract && field.GetValue(control) == null)
                    {
                        var child = (Control)Activator.CreateInstance(field.FieldType == typeof(UserControl) ? typeof(UserControl) : field.FieldType);
                        // The field name becomes the child's ID, as markup would set it, so
                        // FindControl and Get find the child under that name.
                        child.ID = field.Name;
                        field.SetValue(control, child);
                        control.Controls.Add(child);
                    }
            return control;
        }

        /// <summary>
        /// Returns the first declaration of the field found walking up from the runtime type. If no
        /// type in the chain declares the name, the walk passes object and fails with a
        /// NullReferenceException.
        /// </summary>
        private static T Get<T>(object control, string name)
        {
            var type = control.GetType();
            while (type.GetField(name, Members | BindingFlags.DeclaredOnly) == null) type = type.BaseType;
            return (T)type.GetField(name, Members | BindingFlags.DeclaredOnly).GetValue(control);
        }

        private static object Call(object target, string method, params object[] arguments)
        {
            // Lets protected lifecycle handlers such as OnLoad and CreateChildControls run
            // directly. A method name with overloads would make GetMethod throw
            // AmbiguousMatchException.
            return target.GetType().GetMethod(method, Members).Invoke(target, arguments);
        }

        private static SPItemEventProperties Adding(SPList list, Hashtable after)
        {
            // Uses the non-public constructor: list, a null second argument, ItemAdding, and the
            // after-properties table. Receivers read the new values from that same Hashtable and
            // write generated values into it, and the tests then inspect the table.
            return (SPItemEventProperties)Activator.CreateInstance(typeof(SPItemEventProperties), Members, null, new object[] { list, null, SPEventReceiverType.ItemAdding, after }, null);
        }

        /// <summary>A mask "INV" - counter (0000), as the field editor saves it.</summary>
        private static CustomMaskField MaskField(SPList list, string scope)
        {
            // Code is the internal name the receivers write the generated value under.
            var field = new CustomMaskField(list.Fields, "CustomMaskField", "Code");
            list.Fields.Add(field);
            // Literal text "inv" plus an auto-incrementing number formatted 0000. With separator
            // "-" and case UPPER, the first value renders as INV-0001. Update is left to the
            // caller; only the field-update test calls it.
            field.CustomProperty = new List<MaskDescriptor>
            {
                new MaskDescriptor(FieldEditorTypeEnum.Text) { Text = "inv", TextColor = "#000000" },
                new MaskDescriptor(FieldEditorTypeEnum.Number) { AutoIncrement = true, Format = "0000", TextColor = "#000000" }
            }.SerializeToString();
            field.Separator = "-";
            field.Case = "UPPER";
            field.UniqueScope = scope;
            return field;
        }

        [Fact]
        public void ActivationCreatesTheHiddenStorageListAndRegistersTheProduct()
        {
            // Start alone is enough: activation creates the hidden storage list with its seven
            // bookkeeping columns and registers the product in the farm.
            Start();
            var storage = HostRuntime.Site.RootWeb.Lists[Storage];
            Assert.True(storage.Hidden);
            foreach (var name in new[] { "WebUrl", "ListId", "ListName", "InternalName", "ColumnName", "ColumnType", "Scope" })
                Assert.NotNull(storage.Fields.TryGetFieldByStaticName(name));
            Assert.Contains(new ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador Custom Mask");
            Assert.DoesNotContain(HostRuntime.Errors, e => e.Contains("Custom Mask"));
        }

        [Fact]
        public void FieldUpdateRegistersTheReceiversAndTheStorageRowOfItsScope()
        {
            var list = Start();
            var field = MaskField(list, "Current Site");
            // Update is the step that attaches the receivers to the list and writes the storage
            // row; before it, the field only holds its properties.
            field.Update();

            // Order matters: ExistingFieldEventReceiver must be registered for ItemAdding and then
            // ItemUpdating, and no other types.
            Assert.Equal(new[] { SPEventReceiverType.ItemAdding, SPEventReceiverType.ItemUpdating },
                list.EventReceivers.Where(r => r.Class == typeof(ExistingFieldEventReceiver).FullName).Select(r => r.Type).ToArray());
            Assert.Contains(list.EventReceivers, r => r.Class == typeof(CustomMaskEventReceiver).FullName);
            var row = HostRuntime.Site.RootWeb.Lists[Storage].Items.Single();
            // The editor's choice "Current Site" is stored in the row as the scope "Web".
            Assert.Equal(new[] { "Code", list.ID.ToString(), "Web" }, new[] { row["InternalName"], row["ListId"], row["Scope"] });
            Assert.Equal("Prirador Custom Mask", field.TypeDisplayName);
        }

        [Fact]
        public void EditorSavesTheMaskItsPartEditorsHold()
        {
            var list = Start();
            var editor = OnPage(Declare(new CustomMaskFieldFieldEditor()));
            // A null field is the new-column path, which fills in the default error message.
            editor.InitializeWithField(null);
            Assert.Equal("You must specify a correct value for this field.", Get<TextBox>(editor, "tbxCustomErrorMessage").Text);
            // One container with its Text part editor, as the add button and the container's load put them.
            var container = Declare(new FieldEditorContainer { ID = "cnt1", FieldMask = new MaskDescriptor(FieldEditorTypeEnum.Text) });
            var text = Declare(new FieldTextEditor { ID = "fieldcnt1" });
            Get<TextBox>(text, "tbxText").Text = "ORD";
            Get<TextBox>(text, "tbxTextColor").Text = "#ff0000";
            container.Controls.Add(text);
            // The part editor sits inside its container, and the container inside
            // phMaskedFieldPanel; OnSaveChange reads the mask from that tree.
            Get<PlaceHolder>(editor, "phMaskedFieldPanel").Controls.Add(container);
            // Each drop-down gets just the item it should save. A DropDownList with one item
            // selects that item by default, so it is the saved value.
            var separator = Get<DropDownList>(editor, "ddlSeparator");
            separator.Items.Add("/");
            var scope = Get<DropDownList>(editor, "ddlUniqueScope");
            scope.Items.Add("Current List");

            var field = new CustomMaskField(list.Fields, "CustomMaskField", "Code");
            // Writes into the field passed in; true marks the field as new.
            editor.OnSaveChange(field, true);

            // Exactly one descriptor comes back, proving that one container with one Text part
            // yields one mask part.
            var mask = field.CustomProperty.SerializeFromString<List<MaskDescriptor>>().Single();
            Assert.Equal(new object[] { FieldEditorTypeEnum.Text, "ORD", "#ff0000" }, new object[] { mask.EditorType, mask.Text, mask.TextColor });
            Assert.Equal("/", field.Separator);
            Assert.Equal("Current List", field.UniqueScope);
        }

        [Fact]
        public void UnlicensedTheControlsShowTheNoticeAndTheReceiversDoNothing()
        {
            var list = Start();
            var field = MaskField(list, "[Not use]");
            var control = (CustomMaskFieldControl)field.FieldRenderingControl;
            // New mode with ListId set, as a new-item form renders it. CreateChildControls then
            // ends with the notice as its last LiteralControl.
            control.ControlMode = Microsoft.SharePoint.WebControls.SPControlMode.New;
            control.ListId = list.ID;
            Call(control, "CreateChildControls");
            Assert.Contains("Your License is expired.", ((LiteralControl)control.Controls[control.Controls.Count - 1]).Text);

            var settings = Declare(new Settings());
            // When the check refuses, OnLoad hides the field settings panel.
            Call(settings, "OnLoad", EventArgs.Empty);
            Assert.False(Get<PlaceHolder>(settings, "phFieldSetting").Visible);

            var after = new Hashtable { { "Code", "x" } };
            // The value already in Code passes through unchanged, so nothing was generated.
            new ExistingFieldEventReceiver().ItemAdding(Adding(list, after));
            Assert.Equal("x", after["Code"]);
        }

        [Fact]
        public void TheFieldControlShowsTheGeneratedValue()
        {
            var list = Start();
            var field = MaskField(list, "Current List");
            // Behind the check, CreateChildControls fills the preview from the field's mask.
            var preview = new PreviewControl { ID = "preview", Field = field, Separator = field.Separator, Case = field.Case, Scope = field.UniqueScope,
                PreviewList = field.CustomProperty.SerializeFromString<List<MaskDescriptor>>() };
            // Initialize builds the parts from PreviewList. GetValue wraps each part in a span:
            // #000000 comes out as the named colour Black, and "inv" becomes INV through Case.
            preview.Initialize();
            Assert.Equal("<span style=\"color:Black\">INV</span>-<span style=\"color:Black\">0001</span>", preview.GetValue());
        }

        [Fact]
        public void AddingAnItemWritesTheGeneratedValueWithTheNextCounter()
        {
            var web = Start().ParentWeb;
            var documents = web.Lists[web.Lists.Add("Contracts", "", SPListTemplateType.DocumentLibrary)];
            // A document library this time; value generation must work on libraries as well as
            // lists.
            MaskField(documents, "Current List");
            var receiver = new ExistingFieldEventReceiver();
            // Case-insensitive keys let the assertions read Code whatever case the receiver writes
            // it in.
            var after = new Hashtable(StringComparer.OrdinalIgnoreCase);
            // Behind the check: ItemAdding's work.
            Call(receiver, "FilterPatternInListItem", Adding(documents, after));
            Assert.Equal("<span style=\"color:Black\">INV</span>-<span style=\"color:Black\">0001</span>", after["Code"]);
            // No item is saved between the two calls, yet the second value ends in 0002. The
            // counter therefore advances on each generation rather than counting the list's items.
            Call(receiver, "FilterPatternInListItem", Adding(documents, after));
            Assert.EndsWith(">0002</span>", (string)after["Code"]);
        }

        [Fact]
        public void ARenamedColumnGetsTheGeneratedValueUnderItsInternalName()
        {
            var web = Start().ParentWeb;
            var documents = web.Lists[web.Lists.Add("Contracts", "", SPListTemplateType.DocumentLibrary)];
            // Only the display title changes. The value must still land under the internal name
            // Code, not under "Contract code".
            MaskField(documents, "Current List").Title = "Contract code";
            var after = new Hashtable(StringComparer.OrdinalIgnoreCase);
            Call(new ExistingFieldEventReceiver(), "FilterPatternInListItem", Adding(documents, after));
            Assert.Equal("<span style=\"color:Black\">INV</span>-<span style=\"color:Black\">0001</span>", after["Code"]);
        }

        [Fact]
        public void AnEditedValueKeepsItsTextOnTheNextSave()
        {
            var list = Start();
            // R&D holds a character HTML escapes, and GetValue encodes it as R&amp;D.
            var preview = new PreviewControl { ID = "preview", Field = MaskField(list, "[Not use]"), Separator = "[Not use]", Case = "UPPER",
                PreviewList = new List<MaskDescriptor> { new MaskDescriptor(FieldEditorTypeEnum.Text) { Text = "R&D", TextColor = "#000000" } } };
            preview.Initialize();
            var saved = preview.GetValue();
            // The edit form loads the saved value into the control, which saves it again.
            Call(preview, "SetValuesFromHtml", saved);
            Assert.Equal("<span style=\"color:Black\">R&amp;D</span>", preview.GetValue());
        }

        [Fact]
        public void SettingsOkStoresTheTickedColumnAndTheReceiverRefusesADuplicate()
        {
            var list = Start();
            var control = OnPage(Declare(new SettingsControl()));
            // OnInit then OnLoad builds one checkbox per column. The Customer column's checkbox
            // has the ID cbCustomer|NameCustomer.
            Call(control, "OnInit", EventArgs.Empty);
            Call(control, "OnLoad", EventArgs.Empty);
            var tick = (CheckBox)control.FindControl("cbCustomer|NameCustomer");
            tick.Checked = true;
            // Setting Checked in code raises no CheckedChanged event, so the handler is called by
            // hand to record the column before OK.
            Call(control, "Cb_CheckedChanged", tick, EventArgs.Empty);
            ((IPostBackEventHandler)Get<Button>(control, "btnOK")).RaisePostBackEvent("");

            var row = HostRuntime.Site.RootWeb.Lists[Storage].Items.Single();
            // The ticked column is stored with scope "List", and a CustomMaskEventReceiver is
            // attached for ItemAdding.
            Assert.Equal(new[] { "Customer", "List" }, new[] { row["InternalName"], row["Scope"] });
            Assert.Contains(list.EventReceivers, r => r.Class == typeof(CustomMaskEventReceiver).FullName && r.Type == SPEventReceiverType.ItemAdding);

            var first = list.AddItem();
            first["Customer"] = "Contoso";
            // A saved item holding the value, for the duplicate test to find in the list.
            first.Update();
            // Behind the check: the receiver's duplicate test on the next add.
            var properties = Adding(list, new Hashtable(StringComparer.OrdinalIgnoreCase) { { "Customer", "Contoso" } });
            // UpdateProperties runs after the licence check. A value that already exists cancels
            // the add with an error naming the value and the column.
            Call(new CustomMaskEventReceiver(), "UpdateProperties", properties);
            Assert.Equal(SPEventReceiverStatus.CancelWithError, properties.Status);
            Assert.Equal("Dublicate values 'Contoso' for fields 'Customer'", properties.ErrorMessage);
            properties = Adding(list, new Hashtable(StringComparer.OrdinalIgnoreCase) { { "Customer", "Fabrikam" } });
            Call(new CustomMaskEventReceiver(), "UpdateProperties", properties);
            // A new value leaves the status untouched.
            Assert.NotEqual(SPEventReceiverStatus.CancelWithError, properties.Status);
        }
    }
}

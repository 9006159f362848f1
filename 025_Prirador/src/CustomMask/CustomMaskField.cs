/*
 * Defines a SharePoint text field type whose mask settings live in five custom properties: mask
 * definition, separator, uniqueness scope, case and error message. Each instance copies those
 * properties into a per-instance dictionary when it is built. Reads and writes go through that
 * dictionary, and Update pushes the values back into the base field before saving. While IsNew is
 * true, writes are also put in a static dictionary under a key made from the context hash, the
 * list and the property name. The next read by a non-new instance with the same key takes that
 * value once and removes it. Update also saves uniqueness settings through SettingsControl and
 * attaches item-adding and item-updating receivers to the parent list.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Prirador.CustomMask.MaskEditors;
using Microsoft.SharePoint.Utilities;
using System.Reflection;
using Microsoft.SharePoint.Administration;


namespace Prirador.CustomMask
{
    public class CustomMaskField : SPFieldText
    {
        /// <summary>
        /// These names are copied in by ReadPropContext and written back by WritePropContext.
        /// GetCustomProperty indexes fieldPropertyBag directly, so asking for any name not in this
        /// array throws KeyNotFoundException.
        /// </summary>
        static string[] properties = new string[] { 
            "CustomProperty",
            "Separator",
            "UniqueScope",
            "Case",
            "CustomErrorMessage"
        };

        private bool _IsNew;
        /// <summary>
        /// Static, so all instances in the process share it. It holds values set while IsNew is
        /// true, keyed by GetHashedName, and an entry is removed only when a non-new instance reads
        /// it.
        /// </summary>
        static Dictionary<string, string> customPropertyBag = new Dictionary<string, string>();
        /// <summary>
        /// Per-instance copy of the five properties. After construction every name is present, and
        /// a null base value is stored as "".
        /// </summary>
        Dictionary<string, string> fieldPropertyBag = new Dictionary<string, string>();

        /// <summary>
        /// Both constructors load the property bag, so the getters work before any setter is
        /// called.
        /// </summary>
        public CustomMaskField(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { ReadPropContext(); }
        public CustomMaskField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { ReadPropContext(); }

        public bool IsNew
        {
            get { return _IsNew; }
            set
            {
                _IsNew = value;
            }
        }


        private void ReadPropContext()
        {
            // Appending "" turns a null custom property into an empty string.
            foreach (string name in properties)
                fieldPropertyBag[name] = base.GetCustomProperty(name) + "";
        }

        private void WritePropContext()
        {
            // This calls this class's GetCustomProperty, so a value waiting in the static bag for
            // this key wins over the instance copy.
            foreach (string name in properties)
                base.SetCustomProperty(name, GetCustomProperty(name));
        }

        private string GetHashedName(string propertyName)
        {
            // Example: a context hash of 123, a parent list with ID g and "Separator" give the key
            // "123_g_Separator". A field without a parent list uses "SITE" in place of the list
            // ID. SPContext.Current must exist here.
            return SPContext.Current.GetHashCode() + "_" + (ParentList == null ? "SITE" : ParentList.ID.ToString()) + "_" + propertyName;
        }

        public void SetCustomProperty(string propertyName, object propertyValue)
        {
            // In new mode the value goes to both the static bag and the instance bag.
            if (IsNew)
                customPropertyBag[GetHashedName(propertyName)] = propertyValue + "";
            fieldPropertyBag[propertyName] = propertyValue + "";
        }

        public object GetCustomProperty(string propertyName)
        {
            // For a non-new instance, a parked value under the same key is moved into the instance
            // bag and deleted from the static bag. A second read therefore returns the instance
            // value.
            if (!IsNew && customPropertyBag.ContainsKey(GetHashedName(propertyName)))
            {
                string value = customPropertyBag[GetHashedName(propertyName)]; customPropertyBag.Remove(GetHashedName(propertyName));
                fieldPropertyBag[propertyName] = value;
                return value;
            }
            return fieldPropertyBag[propertyName];
        }

        public override void OnAdded(SPAddFieldOptions op)
        {
            base.OnAdded(op);
            // Calling Update after the base add saves the settings and event receivers for the
            // newly added field.
            Update();
        }

        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                // Each access creates a new control bound to this field.
                BaseFieldControl @field = new CustomMaskFieldControl(this);
                @field.FieldName = InternalName;
                return @field;
            }
        }


        public override void OnDeleting()
        {
        }


        public override void Update()
        {
            SettingsControl stCntrl = new SettingsControl();

            // Any UniqueScope value not matched below, including "[Not use]" and "", leaves the
            // scope at Scope.List. For example, "Current Site" gives Scope.Web.
            Scope scope = Scope.List;
            switch (UniqueScope)
            {
                case "Current List": scope = Scope.List; break;
                case "Current Site": scope = Scope.Web; break;
                case "Current Site Collection": scope = Scope.Site; break;
            }

            // SettingsControl registers its event receivers only when uniqueness is in use.
            // Otherwise the setting is saved with false and List scope.
            if (UniqueScope != "[Not use]")
            {
                stCntrl.SaveFieldSetting(Title, InternalName, true, scope, Type);
                stCntrl.RegisterEventReceivers();
            }
            else
                stCntrl.SaveFieldSetting(Title, InternalName, false, Scope.List, Type);
            // List event receivers are registered only when the field belongs to a list.
            SPList list = ParentList;
            if (list != null)
            {
                Assembly assFromMethod = Assembly.GetExecutingAssembly();
                string strongName = assFromMethod.FullName;
                string className = typeof(ExistingFieldEventReceiver).FullName;

                // AddListEventReceiver skips receivers that are already registered, so repeated
                // Update calls add no duplicates.
                AddListEventReceiver(list, SPEventReceiverType.ItemAdding, strongName, className);
                AddListEventReceiver(list, SPEventReceiverType.ItemUpdating, strongName, className);
                // Every receiver whose class is ExistingFieldEventReceiver is renumbered 100, 200,
                // 300 and so on, in collection order, whatever its assembly. With just the adding
                // and updating receivers this gives 100 and 200.
                int seqNo = 100;
                for (int receiverIndex = 0; receiverIndex < list.EventReceivers.Count; receiverIndex++)
                {
                    SPEventReceiverDefinition spEventReceiverDefinition = list.EventReceivers[receiverIndex];

                    if (spEventReceiverDefinition.Class == className)
                    {
                        spEventReceiverDefinition.SequenceNumber = seqNo;
                        seqNo += 100;
                        spEventReceiverDefinition.Update();
                    }
                }
                list.Update();
            }

            // This must run before base.Update, because it copies the property values into the
            // field that base.Update saves.
            WritePropContext();
            base.Update();
        }


        /// <summary>
        /// A receiver counts as already registered only when class, assembly full name and receiver
        /// type all match. The same class from an assembly with a different full name is added
        /// again.
        /// </summary>
        public void AddListEventReceiver(SPList list, SPEventReceiverType receiverType, string strongName, string className)
        {
            bool isEventRegistred = false;
            foreach (SPEventReceiverDefinition er in list.EventReceivers)
            {
                if (er.Class == className && er.Assembly == strongName && er.Type == receiverType)
                {
                    isEventRegistred = true;
                    break;
                }
            }
            if (!isEventRegistred)
            {
                list.EventReceivers.Add(receiverType, strongName, className);
                list.Update();
            }

        }

        public override Object GetFieldValue(String value)
        {
            return base.GetFieldValue(value);
        }

        public override string GetValidatedString(object value)
        {
            // For a required field, a null or empty value is rejected with a message built from
            // the title.
            if (Required)
            {
                if (value == null || (string)value == "")
                {
                    throw new SPFieldValidationException(Title + " must have a value.");
                }
            }

            // The value is split on "#errors:", and the text after the first marker is checked. If
            // it is non-empty, validation fails with CustomErrorMessage rather than that text.
            // Example: "AB-1#errors:bad" yields "bad", so the value is rejected.
            if (value != null && value.ToString().Contains("#errors"))
            {
                string erMessage = value.ToString().Split(new string[] { "#errors:" }, StringSplitOptions.None)[1];
                if (!String.IsNullOrEmpty(erMessage))
                {
                    throw new SPFieldValidationException(CustomErrorMessage);
                }
            }

            return base.GetValidatedString(value);
        }

        public override string DefaultValue
        {
            get
            {
                return base.DefaultValue;
            }
            set
            {
                base.DefaultValue = value;
            }
        }

        public override string JSLink
        {
            // A JSLink set on the base field is returned unchanged. Otherwise the result is ""
            // when the current item contains this field, and the layouts script path in all other
            // cases. That includes any exception thrown while reading the context, such as no
            // current context.
            get
            {
                try
                {
                    string jsLink = base.JSLink;
                    if (!String.IsNullOrEmpty(jsLink)) return jsLink;
                    if (SPContext.Current.Item != null && SPContext.Current.Item.Fields.Contains(Id)) return "";
                }
                catch { }
                return "/_layouts/15/Prirador.CustomMask/vcm.js";
            }
        }

        #region FieldProperties


        /// <summary>
        /// Each getter appends "" so it returns "" instead of null. Each setter goes through
        /// SetCustomProperty, so in new mode the value is also parked in the static bag.
        /// </summary>
        public string CustomProperty
        {
            get
            {
                return GetCustomProperty("CustomProperty") + "";
            }
            set
            {
                SetCustomProperty("CustomProperty", value);
            }
        }

        public string Separator
        {
            get
            {
                return GetCustomProperty("Separator") + "";
            }
            set
            {
                SetCustomProperty("Separator", value);
            }
        }

        public string UniqueScope
        {
            get
            {
                return GetCustomProperty("UniqueScope") + "";
            }
            set
            {
                SetCustomProperty("UniqueScope", value);
            }
        }

        public string Case
        {
            get
            {
                return GetCustomProperty("Case") + "";
            }
            set
            {
                SetCustomProperty("Case", value);
            }
        }

        public string CustomErrorMessage
        {
            get
            {
                return GetCustomProperty("CustomErrorMessage") + "";
            }
            set
            {
                SetCustomProperty("CustomErrorMessage", value);
            }
        }

        #endregion
    }
}

/*
 * Defines a data contract of board-wide settings that is read and written under the camelCase
 * names given on each member. Most settings come in pairs: a value property and a bool companion.
 * The companion's wire name adds a trailing "O" while its property name puts the O in front, for
 * example OAssignNotify is stored as "assignNotifyO". No member has logic or validation; each is a
 * plain auto-property.
 */
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Configuration
{
    /// <summary>
    /// Only members marked DataMember are serialized, and they are matched by their Name strings. A
    /// property can therefore be renamed freely, but changing a Name string stops previously stored
    /// keys from loading into it. Without an Order, the serializer writes members alphabetically by
    /// Name rather than in declaration order.
    /// </summary>
    [DataContract]
    internal class GlobalConfig
    {

        /// <summary>
        /// IsRequired defaults to false, so this member and the others without the explicit setting
        /// are just as optional as those that state it; a missing key leaves a bool false, an int 0
        /// and a string null.
        /// </summary>
        [DataMember(Name = "followSettings")]
        public bool FollowSettings { get; set; }

        [DataMember(Name = "overrideSettings", IsRequired = false)]
        public bool OverrideSettings { get; set; }

        /// <summary>
        /// The value this flag pairs with is the string AvatarUrlFormat below, not a bool like the
        /// other pairs.
        /// </summary>
        [DataMember(Name = "avatarUrlFormatO", IsRequired = false)]
        public bool OAvatarUrlFormat { get; set; }

        [DataMember(Name = "disableQuickBoard", IsRequired = false)]
        public bool DisableQuickBoard { get; set; }

        [DataMember(Name = "disableEventReceivers", IsRequired = false)]
        public bool DisableEventReceivers { get; set; }

        [DataMember(Name = "disableContentSecurityPolicy", IsRequired = false)]
        public bool DisableContentSecurityPolicy { get; set; }

        [DataMember(Name = "enableDebugModule", IsRequired = false)]
        public bool EnableDebugModule { get; set; }

        [DataMember(Name = "customCSS", IsRequired = false)]
        public string CustomCSS { get; set; }

        [DataMember(Name = "avatarUrlFormat")]
        public string AvatarUrlFormat { get; set; }

        [DataMember(Name = "assignNotifyO", IsRequired = false)]
        public bool OAssignNotify { get; set; }

        [DataMember(Name = "assignNotify")]
        public bool AssignNotify { get; set; }

        [DataMember(Name = "openByDbClickO", IsRequired = false)]
        public bool OOpenByDbClick { get; set; }

        [DataMember(Name = "openByDbClick")]
        public bool OpenByDbClick { get; set; }

        [DataMember(Name = "useSPFormO", IsRequired = false)]
        public bool OUseSPForm { get; set; }

        [DataMember(Name = "useSPForm")]
        public bool UseSPForm { get; set; }

        [DataMember(Name = "cardFieldsHideEmptyO")]
        public bool OCardFieldsHideEmpty { get; set; }

        [DataMember(Name = "cardFieldsHideEmpty")]
        public bool CardFieldsHideEmpty { get; set; }

        [DataMember(Name = "calloutFieldsHideEmptyO")]
        public bool OCalloutFieldsHideEmpty { get; set; }

        [DataMember(Name = "calloutFieldsHideEmpty")]
        public bool CalloutFieldsHideEmpty { get; set; }

        [DataMember(Name = "firstDayOfWeekO")]
        public bool OFirstDayOfWeek { get; set; }

        /// <summary>
        /// Kept as a plain int with no range check; an absent key yields 0, so readers cannot tell
        /// an explicit 0 from a missing value.
        /// </summary>
        [DataMember(Name = "firstDayOfWeek")]
        public int FirstDayOfWeek { get; set; }

        /// <summary>
        /// One string; any parsing happens outside this class.
        /// </summary>
        [DataMember(Name = "alternateUrls")]
        public string AlternateUrls { get; set; }

        [DataMember(Name = "allowFastCreateNewItemO", IsRequired = false)]
        public bool OAllowFastCreateNewItem { get; set; }

        [DataMember(Name = "allowFastCreateNewItem")]
        public bool AllowFastCreateNewItem { get; set; }

        [DataMember(Name = "allowCreateNewItemO", IsRequired = false)]
        public bool OAllowCreateNewItem { get; set; }

        [DataMember(Name = "allowCreateNewItem")]
        public bool AllowCreateNewItem { get; set; }

        [DataMember(Name = "allowEditFromCardO", IsRequired = false)]
        public bool OAllowEditFromCard { get; set; }

        [DataMember(Name = "allowEditFromCard")]
        public bool AllowEditFromCard { get; set; }

        [DataMember(Name = "useHorizontalScrollO", IsRequired = false)]
        public bool OUseHorizontalScroll { get; set; }

        [DataMember(Name = "useHorizontalScroll")]
        public bool UseHorizontalScroll { get; set; }

        [DataMember(Name = "useColumnScrollO", IsRequired = false)]
        public bool OUseColumnScroll { get; set; }

        [DataMember(Name = "useColumnScroll")]
        public bool UseColumnScroll { get; set; }

        [DataMember(Name = "disableDragDropO", IsRequired = false)]
        public bool ODisableDragDrop { get; set; }

        [DataMember(Name = "disableDragDrop")]
        public bool DisableDragDrop { get; set; }

        [DataMember(Name = "allowDragO", IsRequired = false)]
        public bool OAllowDrag { get; set; }

        [DataMember(Name = "allowDrag")]
        public bool AllowDrag { get; set; }

        [DataMember(Name = "showDefaultDroppingDialogO", IsRequired = false)]
        public bool OShowDefaultDroppingDialog { get; set; }

        [DataMember(Name = "showDefaultDroppingDialog")]
        public bool ShowDefaultDroppingDialog { get; set; }

        [DataMember(Name = "hideEmptyO", IsRequired = false)]
        public bool OHideEmpty { get; set; }

        [DataMember(Name = "hideEmpty")]
        public bool HideEmpty { get; set; }

        [DataMember(Name = "calculateTotalO", IsRequired = false)]
        public bool OCalculateTotal { get; set; }

        [DataMember(Name = "calculateTotal")]
        public bool CalculateTotal { get; set; }

        [DataMember(Name = "sortTypeO", IsRequired = false)]
        public bool OSortType { get; set; }

        /// <summary>
        /// Like FirstDayOfWeek, an unchecked int that defaults to 0 when absent.
        /// </summary>
        [DataMember(Name = "sortType")]
        public int SortType { get; set; }

        /// <summary>
        /// When the key is absent this reads as false, the same as an explicit false.
        /// </summary>
        [DataMember(Name = "isConfigured", IsRequired = false)]
        public bool IsConfigured { get; set; }

        [DataMember(Name = "assigneeNotificationMsg", IsRequired = false)]
        public string AssigneeNotificationMsg { get; set; }

    }

}

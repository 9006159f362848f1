/*
 * Defines version-3 configuration values: CAML count and range enums, the CAML operator names as
 * string constants, and numbered rule types for notifications and styles. A nested namespace adds
 * avatar shape, user display and total-function enums.
 */
namespace Prirador.KanbanTaskManager.Configuration.v3
{
    public enum CAMLCountType : int
    {
        days = 0,
        hour = 1,
    }

    public enum CAMLRanges : int
    {
        after = 0,
        before = 1,
    }

    /// <summary>
    /// Each value spells its own name as text. Being const, these values are copied into calling
    /// code at compile time.
    /// </summary>
    public static class CamlOperators
    {
        public const string Eq = "Eq";
        public const string Neq = "Neq";
        public const string Leq = "Leq";
        public const string Geq = "Geq";
        public const string Lt = "Lt";
        public const string Gt = "Gt";
        public const string IsNull = "IsNull";
        public const string IsNotNull = "IsNotNull";
        public const string Contains = "Contains";
        public const string NotContains = "NotContains";
        public const string BeginsWith = "BeginsWith";
        public const string Changed = "Changed";
        public const string NotChanged = "NotChanged";
        public const string IsModified = "IsModified";
    }

    /// <summary>
    /// Both rule enums reserve 0 for Custom and group the rest by tens. Notification rules 10 to 13
    /// concern new comments and 20 covers deletion, while style rules step by 10 from 10 to 40.
    /// </summary>
    public enum NotificationRuleType : int
    {
        Custom = 0,
        NewCommentAllCommentators = 10,
        NewCommentAssingedTo = 11,
        NewCommentCreatedBy = 12,
        NewCommentMention = 13,
        ItemWasDeteted = 20,
    }

    public enum StyleRuleType : int
    {
        Custom = 0,
        OverDue = 10,
        DueDateIsLessThanIn2Days = 20,
        HighPriority = 30,
        LowPriority = 40,
    }
}

namespace Prirador.KanbanTaskManager.Configuration.v3.Enums
{
    public enum AvatarType : int
    {
        Square = 0,
        Circle = 1,
    }

    public enum ShowUserAs : int
    {
        Avatar = 0,
        Name = 1,
        AvatarAndName = 2,
    }

    public enum TotalFuncEnum : int
    {
        Sum = 0,
        Average = 1,
    }
}

/*
 * Declares the editor kinds a custom mask field can use, and a flags enum of scopes.
 */
using System;

namespace Prirador.CustomMask
{
    public enum FieldEditorTypeEnum
    {
        Text = 0,
        DateTime = 1,
        ExistingColumnValue = 2,
        SiteName = 3,
        ListName = 4,
        Number = 5
    }

    [Flags]
    public enum Scope
    {
        List = 0,
        Web = 1,
        Site = 2
    }
}

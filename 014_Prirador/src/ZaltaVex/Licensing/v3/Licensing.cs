/*
 * Enums for run requirements, code algorithms, custom field kinds, deactivation phases, edge
 * scaling and error severity, plus an interface for objects that apply a change and expose a
 * Changed event. ErrorSeverity is serializable.
 */
using System;
namespace ZaltaVex.Licensing.v3
{
    internal enum AdminRunRequirement
    {
        No,
        ApplicationsAndServices,
        All
    }
    internal enum CodeAlgorithm
    {
        NotSet,
        Custom1,
        Custom2,
        Custom3,
        Custom4,
        SerialNumber,
        ActivationCode,
        Simple,
        Basic,
        Advanced
    }
    internal enum CustomFieldType
    {
        Text,
        MultiLine,
        Checkbox,
        /// <summary>
        /// Header jumps to 4, so no member has the value 3; Password follows at 5.
        /// </summary>
        Header = 4,
        Password,
        Custom = 16
    }
    public enum DeactivationPhase
    {
        CheckPermission,
        Commit
    }
    internal enum EdgeScaling
    {
        Stretch,
        Tile
    }
    [Serializable]
    internal enum ErrorSeverity
    {
        NotSet,
        Low,
        Normal,
        High,
        /// <summary>
        /// Derived sits at -1, below NotSet's zero.
        /// </summary>
        Derived = -1
    }
    internal interface IChange
    {
        event വ Changed;
        void Apply();
    }
}

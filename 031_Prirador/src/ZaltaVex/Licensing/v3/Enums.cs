/*
 * Declares license kinds, an error-reporting mode and an interface for components that register
 * license value dictionaries by name.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
    internal enum LicenseKind
    {
        Trial = 0,
        Standard = 1,
        Professional = 2,
        Enterprise = 3
    }

    internal enum ErrorReportMode
    {
        Silent = 0,
        ReportErrors = 1
    }

    /// <summary>
    /// Inheriting IComponent and IDisposable obliges implementers to also supply Site, the Disposed
    /// event and Dispose.
    /// </summary>
    internal interface ILicensedComponent : System.ComponentModel.IComponent, IDisposable
    {
        void AddInitializeFromFileSource(string name, LicenseValuesDictionary dict);
        void AddInitializeFromRegistrySource(string name, LicenseValuesDictionary dict);
        bool Contains(string name);
    }
}

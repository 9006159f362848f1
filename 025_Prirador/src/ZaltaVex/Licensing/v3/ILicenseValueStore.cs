/*
 * Declares a disposable component that tests for, saves and loads license values under a string
 * key.
 */
using System;
using System.Web.UI;

namespace ZaltaVex.Licensing.v3
{
    internal interface ILicenseValueStore : System.ComponentModel.IComponent, System.IDisposable
    {
        // Methods
        bool Contains(string key);
        void Save(string key, LicenseValuesDictionary values);
        /// <summary>
        /// Load returns nothing, so results go into the dictionary the caller passes.
        /// </summary>
        void Load(string key, LicenseValuesDictionary values);
    }
}

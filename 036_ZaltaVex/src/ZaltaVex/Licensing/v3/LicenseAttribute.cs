/*
 * Lets an assembly carry one license key string, which can be read but not changed.
 */
using System;
namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// The attribute applies only to assemblies, and at most once per assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    sealed class LicenseAttribute : Attribute
    {
        string key;
        public LicenseAttribute(string licenseKey) { key = licenseKey; }
        public string LicenseKey
        {
            get { return key; }
        }
    }
}

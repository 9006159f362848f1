/*
 * Wraps a Product with version data gathered from the SharePoint farm. The constructor copies the
 * product's fields and then reads two installed versions. One comes from the file of the first
 * license feature's assembly, the other from a farm property keyed by solution id. It keeps the
 * newer one and clears BCheckInPRC if the assembly version is missing or any step throws. Further
 * methods look up an update version, build farm property names from Version and the assembly
 * string, and find an installation date.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Prirador.CA.WLM.Helpers;
using Prirador.Licensing.Helpers;
using System;
using Prirador.Licensing.Registration;

namespace Prirador.CA.WLM.Model
{
    public class ExtendedProduct : Product
    {
        string _updateVersion;
        bool _bCheckInPRC;

        internal string UpdateVersion
        {
            get { return _updateVersion; }
            set { _updateVersion = value; }
        }

        public string UpdateString
        {
            get 
            {
                string format = string.Empty;
                // Empty unless GetUpdateVersion found a version that parses higher than Version;
                // both must parse as System.Version when non-empty.
                if (IsNewerVersion(UpdateVersion, this.Version))
                {
                    format = string.Format("(New version {0} is available)", UpdateVersion);
                }
                return format;
            }
        }

        internal bool BCheckInPRC
        {
            get { return _bCheckInPRC; }
            private set { _bCheckInPRC = value; }
        }
        
        internal ExtendedProduct(Product product)
        {
            if (product == null)
            {
                throw new ArgumentNullException("Product");
            }

            // Starts true and is cleared below, so ReportsProvider keeps a product only when its
            // license assembly resolved and both reads succeeded.
            this.BCheckInPRC = true;
            this.Name = product.Name;
            this.SolutionName = product.SolutionName;
            this.Description = product.Description;
            this.Type = product.Type;
            this.Version = product.Version;
            this.Components = product.Components;
            this.LicenseFeatures = product.LicenseFeatures;

            try
            {
                var regFeatureVersion = GetRegistrationFeatureVersion();
                var regSolutionVersion = GetSolutionVersionFromRegistry();

                if (string.IsNullOrEmpty(regFeatureVersion))
                {
                    this.BCheckInPRC = false;
                }

                if (IsNewerVersion(regFeatureVersion, regSolutionVersion))
                {
                    this.Version = regFeatureVersion;
                }
                else
                {
                    this.Version = regSolutionVersion;
                }
            }
            catch
            {
                // An exception here, such as no license features or an unparsable version string,
                // leaves Version as copied from the product.
                this.BCheckInPRC = false;
            }
        }

        internal void GetUpdateVersion()
        {
            try
            {
                // Failures are swallowed, leaving UpdateVersion at its previous value, null if
                // never set.
                UpdateVersion = VersionChecker.Verify(this.SolutionName);
            }
            catch { }
        }

        string GetRegistrationFeatureVersion()
        {
            string ret = string.Empty;
            var asmStr = this.LicenseFeatures[0].Assembly;
            // The assembly string is used as an assembly-qualified type name; Type.GetType returns
            // null when it cannot resolve it, giving an empty result.
            Type regAssemblyType = System.Type.GetType(asmStr);

            if (regAssemblyType != null)
            {
                ret = System.Diagnostics.FileVersionInfo.GetVersionInfo(regAssemblyType.Assembly.Location).ProductVersion;
            }

            return ret;
        }

        string GetSolutionVersionFromRegistry()
        {
            string solutionVersionStr = string.Empty;
            SPFarm farm = SPFarm.Local;
            var solution = farm.Solutions[SolutionName];

            if (solution != null)
            {
                var solutionVersionPropName = string.Format("Solution_{0}_Version", solution.Id);

                try
                {
                    // A read failure yields an empty string, as does a solution that is not found.
                    solutionVersionStr = PersistedStorage.GetStringFromProperty(farm, solutionVersionPropName);
                }
                catch { }
            }
            return solutionVersionStr;
        }

        /// <summary>
        /// True when the first version is non-empty and either the second is empty or the first
        /// compares greater; 3.0 against 2.9.1 gives true, and equal versions give false.
        /// </summary>
        bool IsNewerVersion(string regFeatureVersion, string regSolutionVersion)
        {
            bool ret = false;

            if (!string.IsNullOrEmpty(regFeatureVersion))
            {
                if (string.IsNullOrEmpty(regSolutionVersion))
                {
                    ret = true;
                }
                else
                {
                    var featureVersion = new Version(regFeatureVersion);
                    var solutionVersion = new Version(regSolutionVersion);

                    if (featureVersion.CompareTo(solutionVersion) > 0)
                    {
                        ret = true;
                    }
                }
            }
            return ret;
        }

        internal string GenerateProductName()
        {
            var ret = string.Empty;

            if (!string.IsNullOrEmpty(this.Version))
            {
                try
                {
                    var sep = this.Version.Split(new[] { '.' })[0];
                    var assemblyName = this.LicenseFeatures[0].Assembly.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();

                    ret = string.Format("{0}.{1}", assemblyName, sep);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
                }
            }

            return ret;
        }

        string GenerateTrialFeatureName()
        {
            // Uses major and minor plus the first comma part, so the same inputs give
            // "A.Reg.3.2.Trial"; a Version without a minor part throws to the caller.
            var version = this.Version.Split(new[] { '.' })[0] + "." + this.Version.Split(new[] { '.' })[1];
            return this.LicenseFeatures[0].Assembly.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim() +
                "." + version + ".Trial";
        }

        internal DateTime GetInstallationDate()
        {
            var propertyName = GenerateTrialFeatureName();
            var sf = SPFarm.Local;

            if (!string.IsNullOrEmpty(propertyName) && sf.Properties[propertyName] != null)
            {
                // The property holds an encrypted tick count; new DateTime(ticks) has Unspecified
                // kind, so ToUniversalTime treats it as local time.
                var date = new DateTime(long.Parse(PersistedStorage.DecryptString(PersistedStorage.GetStringFromProperty(SPFarm.Local, propertyName))));

                return date.ToUniversalTime();
            }

            var solutions = sf.Solutions;
            foreach (SPSolution sol in solutions)
            {
                // Farm solution names are compared against the lowercased SolutionName, and only a
                // successful last deployment counts.
                if (sol.Name == this.SolutionName.ToLower() && sol.LastOperationResult == SPSolutionOperationResult.DeploymentSucceeded)
                {
                    return sol.LastOperationEndTime;
                }
            }

            // Fixed date returned when neither the trial property nor a deployed solution is
            // found.
            return new DateTime(1991, 5, 22);
        }
    }
}

namespace Prirador.LicenseManager
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// Prirador product services wrapper
    /// </summary>
    internal static class ServiceProxy
    {
        #region Helper methods

        /// <summary>
        /// Get Prirador.Licensing.ProductManager type from inheritor assembly
        /// </summary>
        /// <param name="inheritorType">Inheritor assembly type</param>
        /// <returns>Prirador.Licensing.ProductManager</returns>
        private static Type GetActivatorType(Type inheritorType)
        {
            // Find ProductManager type in inheritor assembly...
            Type activatorType = typeof(Prirador.Licensing.ProductManager); // built once in Prirador.Licensing, no longer in the product's assembly
            // Returns null when the assembly holds no type of that full name.
            return activatorType;
        }

        /// <summary>
        /// Universal Prirador.Licensing.ProductManager method invoke
        /// </summary>
        /// <param name="inheritorType">Inheritor assembly type</param>
        /// <param name="methodName">ProductManger method name</param>
        /// <param name="forwardParameters">Forward Parameters</param>
        /// <returns>ProductManager return value</returns>
        private static object AccessActivator(Type inheritorType, string methodName, params object[] forwardParameters)
        {
            if (inheritorType == null)
            {
                // The reported parameter name differs from the actual argument name.
                throw new ArgumentNullException("activatorType");
            }

            // The ProductManager type is resolved from the product's own assembly, so each product
            // supplies its own entry point. If that assembly has no such type, activatorType is
            // null and the next line throws NullReferenceException.
            Type activatorType = GetActivatorType(inheritorType);

            // Check access method throw reflection...
            MethodInfo methodInfo = activatorType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
            // Invoke serviuce method
            object methodInvokeResult = methodInfo.Invoke(null, forwardParameters);
            return methodInvokeResult;
        }
        #endregion Helper method

        #region Exposed services

        /// <summary>
        /// Check is server license is enterprise or no
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>Check result</returns>
        internal static bool ServiceIsEnterpriseLicense(Type activatorType, string serverID) 
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            // The boxed result is converted through its string form, so any return whose ToString
            // reads "True" or "False" is accepted. A null return throws NullReferenceException.
            return bool.Parse(AccessActivator(activatorType, "IsEnterpriseLicense", activatorType, serverID).ToString());
        }

        /// <summary>
        ///  Activate by activate code service
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="activateCode">Activation code</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>Cehck result</returns>
        internal static object ServiceActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            return AccessActivator(activatorType, "ActivateByCode", activatorType, activateCode, serverID);
        }

        /// <summary>
        /// Activate online service
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>Cehck result</returns>
        internal static object ServiceActivateOnline(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            return AccessActivator(activatorType, "ActivateOnline", activatorType, serverID);
        }

        /// <summary>
        /// Check license status service
        /// </summary>
        /// <param name="inheritorType">Inheritor type</param>
        /// <param name="serverID">Serverid</param>
        /// <returns>Result</returns>
        internal static int ServiceGetLicenseStatus(Type inheritorType, string serverID)
        {
            // Unlike the other services there is no null check here; a null inheritorType is
            // rejected inside AccessActivator. The unboxing cast requires the method to return
            // exactly an int.
            return (int)AccessActivator(inheritorType, "GetLicenseStatus", inheritorType, serverID);
        }

        /// <summary>
        /// Check license time limit service
        /// </summary>
        /// <param name="inheritorType">Inheritor type</param>
        /// <param name="serverID">Serverid</param>
        /// <returns>Result</returns>
        internal static int ServiceGetLicenseTimeLimit(Type inheritorType, string serverID)
        {
            // A value of -1 from the entry point means no time limit was found.
            return (int)AccessActivator(inheritorType, "GetLicenseTimeLimit", inheritorType, serverID);
        }

        /// <summary>
        /// Get license activation info
        /// </summary>
        /// <param name="serverID">Current server license</param>
        /// <param name="activatorType">Product type</param>
        /// <returns>Software activation info</returns>
        internal static Dictionary<string, string> ServiceGetLicenceActivateInfo(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            try
            {

                // success
                return AccessActivator(activatorType, "GetLicenceActivateInfo", serverID, activatorType.Name) as Dictionary<string, string>;
            }
            catch (TargetParameterCountException)
            {
                // Previos version of product manager without type name support
                return AccessActivator(activatorType, "GetLicenceActivateInfo", serverID) as Dictionary<string, string>;
            }
        }

        /// <summary>
        /// Obtain license prefixes
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="typeName">Current license type</param>
        /// <returns>License prefix list</returns>
        internal static List<string> ServiceGetLicensePrefixes(Type activatorType, string typeName)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            try
            {
                // success
                return AccessActivator(activatorType, "GetLicensePrefixes", activatorType.Name) as List<string>;
            }
            catch (TargetParameterCountException)
            {
                // Previos version of product manager without type name support
                return AccessActivator(activatorType, "GetLicensePrefixes") as List<string>;
            }
        }

        /// <summary>
        /// Get machine key
        /// </summary>
        /// <param name="activatorType">Inheritor type</param>
        /// <param name="serverID">Serverid</param>
        /// <returns>Machine key</returns>
        internal static object ServiceGetMachineKey(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            // Only the server id is forwarded, because GetMachineKey on the entry point takes no
            // product type.
            return AccessActivator(activatorType, "GetMachineKey", serverID);
        }

        /// <summary>
        /// Get product version
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <returns>Product version</returns>
        internal static string ServiceGetProductVersion(Type activatorType)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            // Returns null if the method returns something that is not a string.
            return AccessActivator(activatorType, "GetProductVersion") as string;
        }

        /// <summary>
        /// Register license on server
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="inputInfo">Licensing info</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>Cehck result</returns>
        internal static object ServiceRegister(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            // Returns the entry point's result boxed; for ProductManager.Register this is a bool.
            return AccessActivator(activatorType, "Register", activatorType, inputInfo, serverID);
        }

        /// <summary>
        /// Deactivate license service
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="serverID">Current server id</param>
        internal static void ServiceDeactivate(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            AccessActivator(activatorType, "Deactivate", activatorType, serverID);
        }

        /// <summary>
        /// Check is target server support enterprise feature
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <returns>True/False</returns>
        internal static bool ServiceIsSupportEnterprise(Type activatorType)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            try
            {
                // Only the presence of IsSupportEnterprise is probed; its return value is ignored.
                // A missing method leaves methodInfo null and Invoke throws, and any other failure
                // also yields false.
                AccessActivator(activatorType, "IsSupportEnterprise");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get activated original license name
        /// </summary>
        /// <param name="activatorType">Product license type</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>Original activated license name</returns>
        internal static string ServiceGetActivatedOriginalLicenseName(Type activatorType, string serverID) 
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            
            // Returns null when the entry point returns something other than a string.
            return AccessActivator(activatorType, "GetActivatedOriginalLicenseName", activatorType, serverID) as string;
        }

        /// <summary>
        /// Deactivate original license
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="serverID">Current server id</param>
        internal static void ServiceDeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            try
            {
                // If DeactivateOriginal is absent from the entry point, GetMethod returns null and
                // the Invoke call throws NullReferenceException, so plain Deactivate is used
                // instead. A NullReferenceException raised inside DeactivateOriginal is wrapped by
                // reflection in TargetInvocationException, so it does not trigger this fallback.
                AccessActivator(activatorType, "DeactivateOriginal", activatorType, serverID);
            }
            catch (NullReferenceException)
            {
                // Falls back to Deactivate with the same arguments, so products without the
                // original-licence method still get deactivated.
                AccessActivator(activatorType, "Deactivate", activatorType, serverID);
            }
        }
        #endregion


    }
}

/*
 * Builds dot-joined key strings from the static type's assembly file version: a farm key from the
 * type's full name, major and minor version and a limit name, and a server key from the assembly
 * name and major version. Set type first, or the farm key is empty and the server key uses the
 * executing assembly.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.Diagnostics;
using System.Reflection;
using Prirador.ClockAndWeather;

namespace ZaltaVex.Licensing.v3
{
    public static class ProductInfo
    {
        public static SPServer server;
        public static Type type;

        public static string confirmCode;

        public static string GenerateSPFarmKey(string limitName)
        {
            if (type == null)
                return string.Empty;

            // For example, type A.B with file version 3.2 and limit name "Users" yields
            // "A.B.3.2.Users".
            return type.FullName + "."
            + FileVersionInfo.GetVersionInfo(type.Assembly.Location).FileMajorPart.ToString() + "."
            + FileVersionInfo.GetVersionInfo(type.Assembly.Location).FileMinorPart.ToString() + "."
            + limitName;
        }

        public static string GenerateSPServerKey()
        {
            string ret = "";

            if (type != null)
                ret = type.Assembly.GetName().Name + "."
                    + FileVersionInfo.GetVersionInfo(type.Assembly.Location).FileMajorPart.ToString();
            else
            {
                // Fallback when no type is set.
                Assembly exec = Assembly.GetExecutingAssembly();
                ret = exec.GetName().Name + "."
                    + FileVersionInfo.GetVersionInfo(exec.Location).FileMajorPart.ToString();
            }
            return ret;
        }
    }
}

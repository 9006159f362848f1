/*
 * Reports build and farm details for the running assembly: a fixed product version string, the
 * local farm's build number, the names of servers hosting the web application service, and the
 * assembly file's creation time. Each property reads its source again on every get, and nothing is
 * cached.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Linq;
using System.Reflection;

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("15.0.0.0")]


[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
public class AlertsAttribute : Attribute
{
    public const string FileVersion = "5.1.20";
    public const string BuildVersion = "10";

    public AlertsAttribute()
        : base()
    {
    }
    public string KanbanVersion
    {
        get
        {
            return string.Format("{0}.{1}",
            AlertsAttribute.FileVersion,
            AlertsAttribute.BuildVersion);
        }
    }

    public string SharePointVersion
    {
        get
        {
            return SPFarm.Local.BuildVersion.ToString();
        }
    }

    public string Servers
    {
        get
        {
            string servers = "";
            try
            {
                // The farm's servers are enumerated under elevated privileges, so the list does
                // not depend on the calling user's rights.
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    // A server counts when any of its service instance type names contains the web
                    // application text, compared case-insensitively; a null server name becomes an
                    // empty entry.
                    servers = String.Join(",",
                    SPFarm.Local.Servers
                    .Where(sr => sr.ServiceInstances.Any(i => i.TypeName.ToLower().Contains(("Microsoft SharePoint Foundation Web Application").ToLower())))
                    .Select(s => s.Name == null? "": s.Name)
                    .ToArray());

                });
                return servers;
            }
            catch (Exception e)
            {
                // A failure returns the exception message in place of the list, so callers get a
                // string either way.
                return e.Message;
            }
        }
    }

    public DateTime CreationTime
    {
        get
        {
            return System.IO.File.GetCreationTime(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
    }
}

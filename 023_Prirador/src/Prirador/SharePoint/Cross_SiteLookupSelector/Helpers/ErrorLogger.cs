/*
 * Small helpers for the cross-site lookup code, sharing no state. Every logging alias forwards to
 * LogHelper.WriteToLog: messages go through WriteEntry and exceptions through
 * TraceError(Exception). The other helpers search a control tree for every control of a type and
 * read or write a single XML attribute.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Xml;

namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
    /// <summary>
    /// The logger the product calls under several names; every one writes to the ULS log through LogHelper.
    /// </summary>
    internal static class ErrorLogger
    {
        internal static void WriteEntry(string message) { Prirador.CrossSiteLookup.LogHelper.WriteToLog(message); }
        internal static void TraceError(string message) { WriteEntry(message); }
        /// <summary>
        /// Passes the exception itself, not just its message.
        /// </summary>
        internal static void TraceError(Exception ex) { Prirador.CrossSiteLookup.LogHelper.WriteToLog(ex); }
        internal static void WriteError(string message) { WriteEntry(message); }
        internal static void WriteException(Exception ex) { TraceError(ex); }
        internal static void LogError(Exception ex) { TraceError(ex); }
        internal static void LogUlsException(Exception ex) { TraceError(ex); }
        internal static void _Debug(string message) { WriteEntry(message); }
    }

    /// <summary>All the controls of a type under a parent, at any depth.</summary>
    internal static class ControlUtilities
    {
        /// <summary>
        /// Depth-first and pre-order: a match is added before its own descendants, and the parent
        /// itself is never included. Recursion continues into matching children, so nested matches
        /// are found too.
        /// </summary>
        internal static List<T> GetAllChildControlsForType<T>(Control parent) where T : Control
        {
            var found = new List<T>();
            foreach (Control child in parent.Controls)
            {
                if (child is T) found.Add((T)child);
                found.AddRange(GetAllChildControlsForType<T>(child));
            }
            return found;
        }

        /// <summary>
        /// Extension form, letting callers write parent.ChildControlsByType&lt;T&gt;().
        /// </summary>
        internal static List<T> ChildControlsByType<T>(this Control parent) where T : Control
        {
            return GetAllChildControlsForType<T>(parent);
        }
    }

    /// <summary>Reads and writes an attribute of an XML node.</summary>
    internal static class XMLUtility
    {
        internal static string GetNodeAttribute(XmlNode node, string name)
        {
            // A missing attribute gives null. The node must be an element, because other node
            // kinds have null Attributes.
            var attribute = node.Attributes[name];
            return attribute == null ? null : attribute.Value;
        }

        internal static void SetNodeAttribute(XmlNode node, string name, string value)
        {
            // The attribute is created and appended only when absent, so an existing one keeps its
            // place and only its value changes.
            var attribute = node.Attributes[name] ?? node.Attributes.Append(node.OwnerDocument.CreateAttribute(name));
            attribute.Value = value;
        }
    }
}

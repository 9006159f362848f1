/*
 * Shared base for limits that depend on whether code runs inside a designer or tool host.
 * IsRunningInHost is true in design-time usage mode. Otherwise it is true only when HostNames is
 * non-empty and the entry assembly's file name matches a listed host, or one of the built-in
 * compiler tool names when DotNetCommandIsHost is set. Host names round-trip as Host child
 * elements, and list changes are forwarded as HostNames collection changes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Reflection;



using System.Security.Policy;

namespace ZaltaVex.Licensing.v3
{
  [Serializable()]
  internal abstract class DesigntimeOrRuntimeLimit : Limit
  {
    private StringCollection _hosts;
    private bool _includeDevenvAsDesigntimeHost = true;

    protected DesigntimeOrRuntimeLimit()
    {
      _hosts = new StringCollection();
      _hosts.Changed += new ChangedHandler(OnHostsChanged);
    }
    
    private void OnHostsChanged(object sender, CollectionChangeArgs e)
    {
      OnCollectionChanged(sender, "HostNames", e);
    }
    
    public StringCollection HostNames
    {
      get { return _hosts;}
    }
    
    public bool DotNetCommandIsHost
    {
      get { return _includeDevenvAsDesigntimeHost;}
      set 
      { 
        Check();
        if(_includeDevenvAsDesigntimeHost!=value) 
        {
          _includeDevenvAsDesigntimeHost=value;
          OnChange("DotNetCommandIsHost");
        }
      }
    }
    
    protected bool IsRunningInHost(ValidationObserver context)
    {
      if(context.UsageMode == LicenseUsageMode.Designtime)
        return true;

      // With no host names the compiler list is not checked either, so runtime usage then never
      // counts as a host.
      if(_hosts.Count > 0)
      {
        Assembly entryAssembly = Assembly.GetEntryAssembly();
        if(entryAssembly != null)
        {
          string file = Path.GetFileNameWithoutExtension( entryAssembly.Location );
          if(file!=null)
          {
            if(_includeDevenvAsDesigntimeHost)
            {
              if(String.Compare(file, "csc", true)==0)
                return true;
              if(String.Compare(file, "al", true)==0)
                return true;
              if(String.Compare(file, "vbc", true)==0)
                return true;
              if(String.Compare(file, "lc", true)==0)
                return true;
              if(String.Compare(file, "ilasm", true)==0)
                return true;
              if(String.Compare(file, "jsc", true)==0)
                return true;
            }

            foreach(string host in _hosts)
            {
              if(String.Compare(host, file, true)==0)
                return true;
              // A host ending in ".exe" also matches when its start equals the file name, ignoring
              // case. Example: host "MyTool.exe" and file "MyTool" compare their first 6
              // characters and match.
              if(host.Length > 4 && String.Compare(host, host.Length-4, ".exe", 0, 4, true) == 0 && String.Compare(host, 0, file, 0, file.Length, true)==0)
                return true;
            }
          }
        }
      }
      return false;  
    }
    
    protected override bool ReadCustomXml(XmlReader reader)
    {
      // Any value other than "false", including a missing attribute, turns the compiler-name list
      // on.
      _includeDevenvAsDesigntimeHost = reader.GetAttribute("dotNetCommandIsHost") != "false";

      _hosts.Clear();

      // An empty element has no children, so one Read moves past it.
      if(reader.IsEmptyElement)
      {
        reader.Read();
        return true;
      }

      reader.Read();
      while(!reader.EOF) 
      {
        if(reader.IsStartElement()) 
        {
          switch(reader.Name)
          {
            case "Host":
              if(!_hosts.ReadXml(reader, null, "Host", "name", false))
                return false;
              break;
            case "Limit":
              // A nested Limit element carries this limit's saved state.
              if(!ReadLimitState(reader))
                return false;
              break;
            default:
              reader.Skip();
              break;
          }
        }
        else
        {
          // The closing tag ends the children; it is consumed before returning.
          reader.Read();
          break;
        }
      }


      return true;
    }
    
    
    protected override bool WriteCustomXml(XmlWriter writer, ExportContext saveType)
    {
      if(!_includeDevenvAsDesigntimeHost)
        writer.WriteAttributeString("dotNetCommandIsHost", "false");

      _hosts.WriteXml(writer, null, "Host", "name");
      
      return true;
    }
    
    protected internal override void MakeReadOnly()
    {
      base.MakeReadOnly ();
      // Freezing also locks the host list, so HostNames cannot change after MakeReadOnly.
      _hosts.MakeReadOnly();
    }
  }
}

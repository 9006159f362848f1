using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The grid's columns: both clients' factories build each column from XAML text that XamlReader.Load reads at run
/// time (WPF does not run here). Every prefixed element in that text must be a type that the assembly its xmlns
/// names defines (or forwards) in the namespace it names, else the load throws. Read from the built assemblies'
/// metadata, so no WPF type loads.
/// </summary>
public class ColumnXamlTests
{
    [Theory]
    [InlineData("Prirador.SharePoint.ResourceUtilizationView")] // 042: GridColumnFactory, as its MainPage calls it
    [InlineData("Prirador.SharePoint.GanttView")] // 056: TaskColumnFactory, as its MainPage calls it
    public void ColumnFactory_EveryTypeItsXamlNamesIsBuiltWhereItsMappingPoints(string factoryAssembly)
    {
        var strings = UserStrings(factoryAssembly);
        string root = strings.Single(s => s.StartsWith("<dg:DataGridTemplateColumn ") && s.Contains("xmlns:dg="));
        var mappings = Regex.Matches(root, "xmlns:(\\w+)=\"clr-namespace:([\\w.]+);assembly=([\\w.]+)\"").Cast<Match>()
            .ToDictionary(m => m.Groups[1].Value, m => new { Namespace = m.Groups[2].Value, Assembly = m.Groups[3].Value });
        var named = strings.SelectMany(s => Regex.Matches(s, "<(\\w+):(\\w+)[\\s/>]").Cast<Match>())
            .Where(m => mappings.ContainsKey(m.Groups[1].Value))
            .Select(m => new { Prefix = m.Groups[1].Value, Name = m.Groups[2].Value }).Distinct().ToList();

        Assert.Contains(named, n => n.Name == "TaskExpander");
        var missing = named.Where(n => !Declares(mappings[n.Prefix].Assembly, mappings[n.Prefix].Namespace, n.Name))
            .Select(n => n.Prefix + ":" + n.Name + " (" + mappings[n.Prefix].Assembly + ")");
        Assert.Empty(missing);
    }

    private static List<string> UserStrings(string assembly)
    {
        using (var pe = new PEReader(File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly + ".dll"))))
        {
            var reader = pe.GetMetadataReader();
            var strings = new List<string>();
            for (var handle = MetadataTokens.UserStringHandle(1); !handle.IsNil; handle = reader.GetNextHandle(handle))
                strings.Add(reader.GetUserString(handle));
            return strings;
        }
    }

    private static bool Declares(string assembly, string ns, string name)
    {
        using (var pe = new PEReader(File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly + ".dll"))))
        {
            var reader = pe.GetMetadataReader();
            return reader.TypeDefinitions.Select(reader.GetTypeDefinition)
                    .Any(t => t.GetDeclaringType().IsNil && reader.GetString(t.Namespace) == ns && reader.GetString(t.Name) == name)
                || reader.ExportedTypes.Select(reader.GetExportedType)
                    .Any(t => reader.GetString(t.Namespace) == ns && reader.GetString(t.Name) == name);
        }
    }
}

/*
 * Keeps the list of saved report configurations in memory and persists it as XML in the local
 * application data folder. The constructor loads the file, Add and Delete change only the
 * in-memory list, and nothing reaches disk until Save is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Belroto.Audit.Usage.Util;
using System.Diagnostics.CodeAnalysis;

namespace Belroto.Audit.Usage.Reports;

public class SdcManager
{
    private List<SavedDataConfiguration> configurations;

    public SdcManager()
    {
        this.Load();
    }

    public IEnumerable<SavedDataConfiguration> Configurations => this.configurations;

    /// <summary>
    /// Replaces any configuration whose name matches case-insensitively, so names act as unique
    /// keys.
    /// </summary>
    public void Add(SavedDataConfiguration configuration)
    {
        this.Delete(configuration);
        this.configurations.Add(configuration);
    }

    public void Delete(SavedDataConfiguration configuration)
    {
        this.configurations.RemoveAll((s) => s.Name.Equals(configuration.Name, StringComparison.CurrentCultureIgnoreCase));
    }

    private static string GetFilePath()
    {
        var appdata = FileUtils.GetLocalApplicationDataPath();
        return Path.Combine(appdata, "sdc.xml");
    }

    [MemberNotNull(nameof(configurations))]
    private void Load()
    {
        // Any failure, such as a missing or unreadable file, leaves an empty list instead of
        // throwing.
        try
        {
            var serializer = new XmlSerializer(typeof(List<SavedDataConfiguration>));
            using var reader = new StreamReader(SdcManager.GetFilePath());
            this.configurations = serializer.Deserialize(reader) as List<SavedDataConfiguration> ?? [];
        }
        catch
        {
            this.configurations = [];
        }
    }

    /// <summary>
    /// Overwrites the whole file; exceptions propagate to the caller.
    /// </summary>
    public void Save()
    {
        var serializer = new XmlSerializer(typeof(List<SavedDataConfiguration>));
        using var writer = new StreamWriter(SdcManager.GetFilePath());
        serializer.Serialize(writer, this.configurations);
    }
}

using System;
using System.Reflection;

namespace Belroto.Audit.Usage.Core;

/// <summary>
/// View-model for the About dialog.
/// </summary>
public class AboutViewModel
{
    /// <summary>
    /// Sets up the view-model with data from reflection.
    /// </summary>
    /// <param name="data">Data service</param>
    public AboutViewModel(Data data)
    {
        // Any of these assembly attributes may be absent, and a missing one shows as "<Missing>"
        // so no property is ever null.
        var product = Attribute.GetCustomAttribute(
            Assembly.GetExecutingAssembly(),
            typeof(AssemblyProductAttribute)) as AssemblyProductAttribute;
        this.Product = product?.Product ?? "<Missing>";
        var informationalVersion = Attribute.GetCustomAttribute(
            Assembly.GetExecutingAssembly(),
            typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
        this.Version = informationalVersion?.InformationalVersion ?? "<Missing>";
        var copyright = Attribute.GetCustomAttribute(
            Assembly.GetExecutingAssembly(),
            typeof(AssemblyCopyrightAttribute)) as AssemblyCopyrightAttribute;
        this.Copyright = copyright?.Copyright ?? "<Missing>";

        // Database statistics are read once, here. The properties raise no change notifications,
        // so the dialog shows the numbers as they were at construction.
        this.SqlStats = new SqlStatsViewModel(data.GetStats());
    }

    /// <summary>
    /// Product name
    /// </summary>
    public string Product
    {
        get; private set;
    }

    /// <summary>
    /// Version number
    /// </summary>
    public string Version
    {
        get; private set;
    }

    /// <summary>
    /// Copyright text
    /// </summary>
    public string Copyright
    {
        get; private set;
    }

    /// <summary>
    /// Number of users and days
    /// </summary>
    public SqlStatsViewModel SqlStats
    {
        get; private set;
    }
}

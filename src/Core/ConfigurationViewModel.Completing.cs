namespace Belroto.Audit.Usage.Core;

internal partial class ConfigurationViewModel
{
    /// <summary>
    /// The wizard finishes: keep the configuration (a cancelled wizard reloads it).
    /// </summary>
    private static void Complete(object param)
    {
        // The command parameter is ignored; saving is the only step.
        Configuration.Save();
    }
}

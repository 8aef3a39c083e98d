namespace Pancake.Utility.ExtensibleSetting
{
    /// <summary>
    /// One setting of an extensible setting host (see IExtensibleSettingHost).
    /// </summary>
    public class SettingEntry
    {
    }
}

namespace SelfHealAPI
{
    /// <summary>
    /// The update settings the host's settings page reads and writes.
    /// </summary>
    public interface ISelfHealConfigSettingManager
    {
        SelfHealConfigSettings GetConfigSetting();

        void SaveConfigSetting(SelfHealConfigSettings configSettings);

        SelfHealConfigSettings RestoreConfigSetting();

        SelfHealConfigSettings Cancel();
    }
}

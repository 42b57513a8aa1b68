/*
 * Holds four boolean update options that the settings manager returns and saves.
 */
namespace SelfHealAPI
{
    public class SelfHealConfigSettings
    {
        public bool AutoInstallUpdates { get; set; }

        public bool AutoInstallOnlyCriticalUpdates { get; set; }

        public bool PELVOVANCareUpdates { get; set; }

        public bool EnableSelfUpdate { get; set; }
    }
}

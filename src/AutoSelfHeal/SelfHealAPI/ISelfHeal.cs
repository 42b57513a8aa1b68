using PELVOVANCareToolkit;

namespace SelfHealAPI
{
    /// <summary>
    /// The self-heal (software update) service the host's pages call.
    /// </summary>
    public interface ISelfHeal
    {
        void LaunchSelfHeal(INavigationManager navigationManager);

        void LaunchSelfHealInSilence();

        void CheckPELVOVANCareUpdateNow();
    }
}

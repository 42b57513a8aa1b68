/*
 * Defines a WCF service contract with two operations: one takes a priority and culture folder, the
 * other launches a program.
 */
using System;
using System.ServiceModel;


namespace SelfHealBL.SelfHealWCF
{
    [ServiceContract]
    public interface ISelfHealServiceContract
    {
        [OperationContract]
        bool GetPatchesByPriority(Int32 priority, string cultureFolder);

        [OperationContract]
        int LaunchSelfHeal(string fileName, string commandLine, string workDirectory, bool waitForExit);
    }
}

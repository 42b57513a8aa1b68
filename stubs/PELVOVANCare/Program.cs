// The host stand-in program: PELVOVANCare.exe [-admin] [command-line parameters]. It starts the SelfHealBL plug-in
// in the main (or, with -admin, the admin) process, publishes its arguments as the command line, then reads
// commands, one a line: selfheal, updatenow, settings, save <4 x true|false>, restore, cancel, query, exit.
using System;
using System.Linq;
using PELVOVANCareToolkit;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.PubSub;
using PELVOVANCareToolkit.Reverse_PubSub;
using PELVOVANCareToolkit.Webs;
using SelfHealAPI;

namespace PELVOVANCare
{
    static class Program
    {
        class NavigationManager : INavigationManager
        {
            public void RestorePluginState()
            {
                Console.WriteLine("Page state restored");
            }
        }

        static void Main(string[] args)
        {
            VCHostProcess process = args.Contains("-admin") ? VCHostProcess.AdminProcess : VCHostProcess.MainProcess;
            AppCore.Start(process, typeof(SelfHealBL.SelfHealBLModuleInit).Assembly);
            Console.WriteLine("SelfHealBL started in the {0}", process);
            foreach (var host in AppCore.WcfHosts)
                Console.WriteLine("WCF host {0}: {1} at {2}", host.Key, host.Value.State, host.Value.Description.Endpoints[0].Address);
            CrossModuleCommunication<CommandLineParametersXME>.Publish(new CommandLineParametersXME { CommandLineParameters = args });

            ISelfHealConfigSettingManager settings = AppCore.ApplicationService.GetInstanceOf<ISelfHealConfigSettingManager>();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (words.FirstOrDefault())
                {
                    case "selfheal":
                        CrossModuleCommunication<SolveSelfHealXME>.Publish(new SolveSelfHealXME { NavigationManager = new NavigationManager() });
                        break;
                    case "updatenow":
                        AppCore.ApplicationService.GetInstanceOf<ISelfHeal>().CheckPELVOVANCareUpdateNow();
                        break;
                    case "settings":
                        Print(settings.GetConfigSetting());
                        break;
                    case "restore":
                        Print(settings.RestoreConfigSetting());
                        break;
                    case "cancel":
                        Print(settings.Cancel());
                        break;
                    case "save":
                        bool[] values = words.Skip(1).Select(bool.Parse).ToArray();
                        settings.SaveConfigSetting(new SelfHealConfigSettings { AutoInstallUpdates = values[0], AutoInstallOnlyCriticalUpdates = values[1], PELVOVANCareUpdates = values[2], EnableSelfUpdate = values[3] });
                        Console.WriteLine("Saved");
                        break;
                    case "query":
                        QueryPELVOVANCareSettingXME query = new QueryPELVOVANCareSettingXME { EventTarget = "CheckingPELVOVANCareSetting" };
                        Console.WriteLine("PELVOVANCareUpdates: {0}", CrossModuleCommunication<QueryPELVOVANCareSettingXME>.Query("SelfHealBL", query));
                        break;
                    case null:
                        break;
                    default:
                        Console.WriteLine("Commands: selfheal, updatenow, settings, save <4 x true|false>, restore, cancel, query, exit");
                        break;
                }
            }
        }

        static void Print(SelfHealConfigSettings settings)
        {
            Console.WriteLine("AutoInstallUpdates={0} AutoInstallOnlyCriticalUpdates={1} PELVOVANCareUpdates={2} EnableSelfUpdate={3}",
                settings.AutoInstallUpdates, settings.AutoInstallOnlyCriticalUpdates, settings.PELVOVANCareUpdates, settings.EnableSelfUpdate);
        }
    }
}

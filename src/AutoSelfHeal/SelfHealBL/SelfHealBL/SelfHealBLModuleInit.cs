using System;
using System.ComponentModel.Composition;
using System.ServiceModel;
using SelfHealAPI;
using PELVOVANCareToolkit;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.Plugins;
using PELVOVANCareToolkit.PubSub;
using PELVOVANCareToolkit.Reverse_PubSub;
using PELVOVANCareToolkit.WcfHelper;
using PELVOVANCareToolkit.Webs;
using SelfHealBL.SelfHealWCF;

namespace SelfHealBL
{
	// SelfHealBLModuleInit.cs is used for core modules initialization, if plugin needs to be initialized whatsoever.
	[Export(typeof(IModuleInit))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class SelfHealBLModuleInit : IModuleInit
	{
		public const string PLUGIN_NAME = "SelfHealBL";

		public void Initialize()
		{
			// Set before any subscription, so it stays true even if a later step below throws.
			IsInitialized = true;

            // Subscribe to the Command Line parameters
            CrossModuleCommunication<CommandLineParametersXME>.Subscribe(ParseCommandLine, DispatchThread.MainThread);
            // Subscribe to the event that launches self heal
            CrossModuleCommunication<SolveSelfHealXME>.Subscribe(LaunchSelfHeal, DispatchThread.CurrentThread);
 			
			// Query the application setting
			CrossModuleCommunication<QueryPELVOVANCareSettingXME>.SubscribeForQuery(PLUGIN_NAME, QueryPELVOVANCareSetting);

			// The self-heal WCF host is opened and registered as "SelfHealHost" only in the admin
			// process.
			if (AppCore.HostProcess == VCHostProcess.AdminProcess)
			{
				SelfHealAdminHost selfHealHost = new SelfHealAdminHost();
				selfHealHost.Open();
				AppCore.WcfHosts.RegisterHost("SelfHealHost", selfHealHost);
			}
		}

		public void ConfigureLocalization()
		{
		}

		public bool IsInitialized { get; set; }

		public bool IsPublished { get; set; }

		private void LaunchSelfHeal(SolveSelfHealXME xme)
		{
			// Create instance of SelfHeal so that we subscribe to events
			ISelfHeal handler = AppCore.ApplicationService.GetInstanceOf<ISelfHeal>();
			handler.LaunchSelfHeal(xme.NavigationManager);
		}

		private void ParseCommandLine(CommandLineParametersXME xme)
		{
            // An indexed loop rather than foreach, because a matched entry is written back into
            // the shared parameter array.
            for (int i = 0; i < xme.CommandLineParameters.Length; i++)
            {
                string param = xme.CommandLineParameters[i];
				// Matching ignores case, so "-SelfHeal" and "-SELFHEAL" also trigger.
				switch (param.ToLowerInvariant())
                {
                    case "-selfheal":
						// In any other host process the flag is left in the array untouched.
						if (AppCore.HostProcess == VCHostProcess.MainProcess)
						{
							xme.CommandLineParameters[i] = string.Empty;   // Kill the parameter to ensure "General Security and Recovery Options" page doesn't show
							// Create instance of SelfHeal so that we subscribe to events
							SelfHeal handler = AppCore.ApplicationService.GetInstanceOf<SelfHeal>();
							handler.LaunchSelfHealInSilence();
						}

                        break;
					default:
						break;

                }
            }
		}


		private object QueryPELVOVANCareSetting(QueryPELVOVANCareSettingXME config)
		{
			bool pelvovanCareCheckBox = false;

			// Only this event target reads the stored settings; any other target gets false.
			if (config.EventTarget.Equals("CheckingPELVOVANCareSetting"))
			{
				UpdateConfigSettingMgr handler = new UpdateConfigSettingMgr();
				SelfHealConfigSettings configSetting = handler.GetConfigSetting();
				pelvovanCareCheckBox = configSetting.PELVOVANCareUpdates;
			}

			// The bool is returned boxed as object, as the query callback requires.
			return pelvovanCareCheckBox;
		}
	}
}

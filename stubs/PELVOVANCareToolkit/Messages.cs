// Stand-in for the host's module contract and the cross-module messages the plug-in uses.
using PELVOVANCareToolkit;

namespace PELVOVANCareToolkit.Plugins
{
    public interface IModuleInit
    {
        void ConfigureLocalization();

        void Initialize();
    }
}

namespace PELVOVANCareToolkit.PubSub
{
    public class CommandLineParametersXME
    {
        public string[] CommandLineParameters { get; set; }
    }
}

namespace PELVOVANCareToolkit.Webs
{
    public class SolveSelfHealXME
    {
        public INavigationManager NavigationManager { get; set; }
    }
}

namespace PELVOVANCareToolkit.Reverse_PubSub
{
    public class QueryPELVOVANCareSettingXME
    {
        public string EventTarget { get; set; }
    }
}

// Stand-in for the host's services (MEF exports of the toolkit) that the plug-in imports.
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using PELVOVANCare.Utilities.VCUtilities;

namespace PELVOVANCareToolkit.APIs
{
    public enum NotificationType { Passive, Shortcut }

    public interface INotification
    {
        void NotifyUserAsync(bool showBalloon, string text, string action, NotificationType type);
    }

    public interface ILaunchBrowser
    {
        bool IsConnectionAllowed(bool askUser, bool notifyRefusal);
    }

    /// <summary>Shows the notification on standard output.</summary>
    [Export(typeof(INotification))]
    public class Notification : INotification
    {
        public void NotifyUserAsync(bool showBalloon, string text, string action, NotificationType type)
        {
            Console.WriteLine("Notification ({0} {1}): {2}", type, action, text);
        }
    }

    /// <summary>The user's consent to go online: yes unless PELVOVANCARE_OFFLINE=1.</summary>
    [Export(typeof(ILaunchBrowser))]
    public class LaunchBrowser : ILaunchBrowser
    {
        public bool IsConnectionAllowed(bool askUser, bool notifyRefusal)
        {
            return Environment.GetEnvironmentVariable("PELVOVANCARE_OFFLINE") != "1";
        }
    }
}

namespace PELVOVANCareToolkit.Localization
{
    public interface ILocalizationSupport
    {
        string GetRegionFolder();

        string GetCurrentCultureName();

        string GetLangPath();
    }

    public interface ILocalizationService
    {
        string GetLocalizedResource(string plugin, string key);
    }

    /// <summary>The installed language, en-US; a plug-in's texts are in &lt;lang path&gt;/&lt;plugin&gt;.xml.</summary>
    [Export(typeof(ILocalizationSupport))]
    [Export(typeof(ILocalizationService))]
    public class LocalizationSupport : ILocalizationSupport, ILocalizationService
    {
        const string Language = "en-US";

        public string GetRegionFolder()
        {
            return Language;
        }

        public string GetCurrentCultureName()
        {
            return Language;
        }

        public string GetLangPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang", Language);
        }

        public string GetLocalizedResource(string plugin, string key)
        {
            string file = Path.Combine(GetLangPath(), plugin + ".xml");
            if (!File.Exists(file))
                return null;
            XElement text = XDocument.Load(file).Root.Elements().FirstOrDefault(element => (string)element.Attribute("Key") == key);
            return text?.Value;
        }
    }
}

namespace PELVOVANCareToolkit.HighPrivilegeCommonFunc
{
    public interface IHighPrivilegeCommonFunc
    {
        void SetRegistryValue(string name, string value);
    }

    [Export(typeof(IHighPrivilegeCommonFunc))]
    public class CommonFunc : IHighPrivilegeCommonFunc
    {
        public void SetRegistryValue(string name, string value)
        {
            Registry.SetValue(VCCommonFunc.RegistryKey, name, value);
        }
    }
}

namespace PELVOVANCareToolkit.UserAccessControl
{
    [Export]
    public class UserAccessControl
    {
        public bool IsUACDisabled()
        {
            return Equals(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", null), 0);
        }
    }
}

namespace PELVOVANCareToolkit.Logger
{
    public enum Category { General }

    public enum Priority { Normal }

    public interface ILogger
    {
        void Log(string message, Category category, Priority priority);
    }

    /// <summary>Writes the log to standard error.</summary>
    [Export(typeof(ILogger))]
    public class ConsoleLogger : ILogger
    {
        public void Log(string message, Category category, Priority priority)
        {
            Console.Error.WriteLine("{0} {1}: {2}", category, priority, message);
        }
    }
}

namespace PELVOVANCareToolkit.ExternalStatus
{
    public static class ExternalStatus
    {
        public static bool ExternalFlag { get; private set; }

        public static void SetExternalFlag(bool flag)
        {
            ExternalFlag = flag;
        }
    }
}

// Stand-in for PELVOVANCare.Utilities: audit mode, the program data folder, the common functions and the XML wrapper.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml;
using Microsoft.Win32;

namespace PELVOVANCare.Utilities.VCUtilities
{
    public static class AuditMode
    {
        public static bool InAudit()
        {
            return Environment.GetEnvironmentVariable("PELVOVANCARE_AUDIT") == "1";
        }
    }

    public static class VCPathManager
    {
        /// <summary>PELVOVANCARE_DATA, else CommonApplicationData/PELVOVANCare; made with its Config folder, as the installer leaves it.</summary>
        public static string VCProgramDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PELVOVANCARE_DATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PELVOVANCare");
                Directory.CreateDirectory(Path.Combine(path, "Config"));
                return path;
            }
        }
    }

    public class VCCommonFunc
    {
        public const string RegistryKey = @"HKEY_CURRENT_USER\Software\PELVOVANCare";

        public static VCCommonFunc Instance { get; } = new VCCommonFunc();

        public static string GetRegistryValue(string name)
        {
            return Registry.GetValue(RegistryKey, name, null) as string;
        }

        /// <summary>The admin process is started by hand (PELVOVANCare.exe -admin): reports it started.</summary>
        public bool OpenVCAdminServic()
        {
            return true;
        }

        public bool IsUserInAdminGroup()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public int IsProcessExistsInActiveSession(string name)
        {
            int session = Process.GetCurrentProcess().SessionId;
            return Process.GetProcessesByName(name).Count(process => process.SessionId == session);
        }
    }
}

namespace PELVOVANCare.Utilities.KeyUtilities
{
    /// <summary>A position in one XML document, shared by the wrappers it hands out.</summary>
    public class XMLWrapper
    {
        XmlDocument _document;
        XmlElement _node;

        public bool LoadXmlFile(string path)
        {
            _document = new XmlDocument();
            _document.Load(path);
            _node = _document.DocumentElement;
            return _node != null;
        }

        public XMLWrapper FindChild(string name)
        {
            return Wrap(_node[name]);
        }

        public bool FirstChild2()
        {
            XmlElement child = _node.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            if (child == null)
                return false;
            _node = child;
            return true;
        }

        public XMLWrapper NextSibling()
        {
            XmlNode sibling = _node.NextSibling;
            while (sibling != null && !(sibling is XmlElement))
                sibling = sibling.NextSibling;
            return Wrap(sibling);
        }

        public void UpdateAttribute(string name, string value)
        {
            _node.SetAttribute(name, value);
        }

        public void GetRoot2()
        {
            _node = _document.DocumentElement;
        }

        public void SaveXml(string path)
        {
            _document.Save(path);
        }

        XMLWrapper Wrap(XmlNode node)
        {
            XmlElement element = node as XmlElement;
            return element == null ? null : new XMLWrapper { _document = _document, _node = element };
        }
    }
}

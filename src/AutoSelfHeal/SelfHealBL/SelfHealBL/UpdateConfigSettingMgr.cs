/*
 * Loads, saves and restores four update flags kept in an XML file under the program data path. In
 * audit mode the flags live only in memory: they are read from the file once and cached, and saves
 * go to the cache. Outside audit mode every read goes to the file and is mirrored into
 * ConfigSettings, and saves rewrite the file. When the file is missing, defaults come from a copy
 * in the language-region folder, which is also copied into place.
 */
using System;
using System.Xml;
using System.ComponentModel.Composition;
using System.IO;
using SelfHealAPI;
using PELVOVANCareToolkit.Localization;

namespace SelfHealBL
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ISelfHealConfigSettingManager))]
    public class UpdateConfigSettingMgr : ISelfHealConfigSettingManager
    {
        /// <summary>
        /// Relative path, combined with the program data path for the user file and with the
        /// language-region path for the default file.
        /// </summary>
        const string CONFIGURATION_FILE_NAME = "Config/UpdateSetting.config";
        const string SETTING_NODE_NAME = "SoftwareUpdateSetting";
        const string AUTO_INSTALL_UPDATES = "AutoInstallUpdates";
        const string AUTO_INSTALL_ONLY_CRITICAL_UPDATES = "AutoInstallOnlyCriticalUpdates";
        const string VAIOCARE_UPDATES = "PELVOVANCareUpdates";
        const string ENABLE_SELF_UPDATE = "EnableSelfUpdate";
        const string VALUE = "value";

        [Import]
        PELVOVANCareToolkit.Localization.ILocalizationSupport _localizationSupport;


        /// <summary>
        /// Set once in the constructor; read and written outside audit mode, and the copy target
        /// when seeding from the default file.
        /// </summary>
        string _configFile = string.Empty;
        string _defaultConfigFile = string.Empty;
        /// <summary>
        /// Cached after the first non-empty lookup, so the localization service is asked again only
        /// while it returns empty.
        /// </summary>
        string _langregionPath = string.Empty;

        /// <summary>
        /// Audit-mode store: filled from the file on the first audit read or by a save, and never
        /// written to disk.
        /// </summary>
        SelfHealConfigSettings _configSettingTemp = null;

        /// <summary>
        /// Mirrors the last values read from or saved to the file outside audit mode. Audit-mode
        /// reads leave it unchanged, though SaveConfigSetting assigns it in both modes.
        /// </summary>
        public SelfHealConfigSettings ConfigSettings { get; set; }

        #region ISelfHealConfigSettingManager接口实现

        public UpdateConfigSettingMgr()
        {
            ConfigSettings = new SelfHealConfigSettings();
            _configFile = Path.Combine(PELVOVANCare.Utilities.VCUtilities.VCPathManager.VCProgramDataPath, CONFIGURATION_FILE_NAME);
        }

        /// <summary>
        /// Always returns a new object, so callers editing the result do not change the audit
        /// cache. In audit mode the file is read only on the first call.
        /// </summary>
        public SelfHealConfigSettings GetConfigSetting()
        {
            SelfHealConfigSettings tempObj = new SelfHealConfigSettings();
            
            if (PELVOVANCare.Utilities.VCUtilities.AuditMode.InAudit())
            {
                if (null == _configSettingTemp)
                {
                    _configSettingTemp = ParseConfigurationFile();
                    tempObj.AutoInstallUpdates = _configSettingTemp.AutoInstallUpdates;
                    tempObj.AutoInstallOnlyCriticalUpdates = _configSettingTemp.AutoInstallOnlyCriticalUpdates;
                    tempObj.PELVOVANCareUpdates = _configSettingTemp.PELVOVANCareUpdates;
                    tempObj.EnableSelfUpdate = _configSettingTemp.EnableSelfUpdate;
                }
                else
                {
                    tempObj.AutoInstallUpdates = _configSettingTemp.AutoInstallUpdates;
                    tempObj.AutoInstallOnlyCriticalUpdates = _configSettingTemp.AutoInstallOnlyCriticalUpdates;
                    tempObj.PELVOVANCareUpdates = _configSettingTemp.PELVOVANCareUpdates;
                    tempObj.EnableSelfUpdate = _configSettingTemp.EnableSelfUpdate;
                }
            }
            else
            {
                // Reads the file on every call outside audit mode and copies the four flags into
                // ConfigSettings.
                tempObj = ParseConfigurationFile();
                ConfigSettings.AutoInstallUpdates = tempObj.AutoInstallUpdates;
                ConfigSettings.AutoInstallOnlyCriticalUpdates = tempObj.AutoInstallOnlyCriticalUpdates;
                ConfigSettings.PELVOVANCareUpdates = tempObj.PELVOVANCareUpdates;
                ConfigSettings.EnableSelfUpdate = tempObj.EnableSelfUpdate;
            }
            return tempObj;
        }

        /// <summary>
        /// Outside audit mode ConfigSettings becomes the caller's object itself and is written to
        /// the file. In audit mode only the cache is updated.
        /// </summary>
        public void SaveConfigSetting(SelfHealConfigSettings configSettings)
        {
            this.ConfigSettings = configSettings;

            if (!PELVOVANCare.Utilities.VCUtilities.AuditMode.InAudit())
            {
                SaveSettingToFile(ConfigSettings, false);
            }
            else
            {
                if (null == _configSettingTemp)
                {
                    _configSettingTemp = new SelfHealConfigSettings();
                }
                _configSettingTemp.AutoInstallUpdates = configSettings.AutoInstallUpdates;
                _configSettingTemp.AutoInstallOnlyCriticalUpdates = configSettings.AutoInstallOnlyCriticalUpdates;
                _configSettingTemp.PELVOVANCareUpdates = configSettings.PELVOVANCareUpdates;
                _configSettingTemp.EnableSelfUpdate = configSettings.EnableSelfUpdate;
            }
        }

        /// <summary>
        /// Returns the region defaults without copying the default file over the user file. It does
        /// not save them either, so the caller must still call SaveConfigSetting.
        /// </summary>
        public SelfHealConfigSettings RestoreConfigSetting()
        {
            return GetDefaultSettingValue(false);
        }

        /// <summary>
        /// Outside audit mode the file is read again. In audit mode the cached values are returned,
        /// or a new SelfHealConfigSettings with its own initial values if nothing is cached.
        /// </summary>
        public SelfHealConfigSettings Cancel()
        {
            SelfHealConfigSettings tempObj = new SelfHealConfigSettings();
            if (!PELVOVANCare.Utilities.VCUtilities.AuditMode.InAudit())
            {
                tempObj = GetConfigSetting();

            }
            else
            {
                if (null != _configSettingTemp)
                {
                    tempObj.AutoInstallUpdates = _configSettingTemp.AutoInstallUpdates;
                    tempObj.AutoInstallOnlyCriticalUpdates = _configSettingTemp.AutoInstallOnlyCriticalUpdates;
                    tempObj.PELVOVANCareUpdates = _configSettingTemp.PELVOVANCareUpdates;
                    tempObj.EnableSelfUpdate = _configSettingTemp.EnableSelfUpdate;
                }
               
            }
            return tempObj;
        }

        #endregion

        /// <summary>
        /// Starts from built-in values (auto-install, all updates, and both other flags on) and
        /// overrides them from the default file in the language-region folder when it exists. With
        /// copyFlag true, that file is then copied to the user path.
        /// </summary>
        SelfHealConfigSettings GetDefaultSettingValue(bool copyFlag)
        {
            SelfHealConfigSettings tempObj = new SelfHealConfigSettings();
            tempObj.AutoInstallUpdates = true;
            tempObj.AutoInstallOnlyCriticalUpdates = false;
            tempObj.PELVOVANCareUpdates = true;
            tempObj.EnableSelfUpdate = true;

            // If the region path stays empty, _defaultConfigFile keeps its earlier value; while
            // that is empty, File.Exists is false and the built-in values are returned.
            if (string.IsNullOrEmpty(_langregionPath))
                _langregionPath = GetLangregionPath();
            if (!string.IsNullOrEmpty(_langregionPath))
                _defaultConfigFile = Path.Combine(_langregionPath, CONFIGURATION_FILE_NAME);

            try
            {
                if (File.Exists(_defaultConfigFile))
                {
                    XmlDocument document = new XmlDocument();
                    document.XmlResolver = null;
                    document.Load(_defaultConfigFile);
                    // The elements are read in a fixed order. A missing element makes list[0]
                    // null, and the resulting exception goes to the catch block, so that flag and
                    // every later one keep their built-in values and no copy is made.
                    XmlNodeList list = document.GetElementsByTagName(AUTO_INSTALL_UPDATES);
                    if (null != list)
                    {
                        tempObj.AutoInstallUpdates = Convert.ToBoolean(list[0].Attributes[VALUE].Value);
                    }
                    XmlNodeList list_critical = document.GetElementsByTagName(AUTO_INSTALL_ONLY_CRITICAL_UPDATES);
                    if (null != list_critical)
                    {
                        tempObj.AutoInstallOnlyCriticalUpdates = Convert.ToBoolean(list_critical[0].Attributes[VALUE].Value);
                    }
                    XmlNodeList list_vaiocare = document.GetElementsByTagName(VAIOCARE_UPDATES);
                    if (null != list_vaiocare)
                    {
                        tempObj.PELVOVANCareUpdates = Convert.ToBoolean(list_vaiocare[0].Attributes[VALUE].Value);
                    }
                    XmlNodeList list_selfupdate = document.GetElementsByTagName(ENABLE_SELF_UPDATE);
                    if (null != list_selfupdate)
                    {
                        tempObj.EnableSelfUpdate = Convert.ToBoolean(list_selfupdate[0].Attributes[VALUE].Value);
                    }
                    if (copyFlag)
                    {
                        // File.Copy without overwrite throws if the user file already exists; the
                        // catch then keeps the values already parsed.
                        File.Copy(_defaultConfigFile, _configFile);
                    }
                }
            }
            catch { }
            return tempObj;
        }
        
        /// <summary>
        /// Uses the user file when it exists, otherwise seeds it from the region defaults. Each
        /// flag that is missing from the file keeps its built-in value.
        /// </summary>
        SelfHealConfigSettings ParseConfigurationFile()
        {
            SelfHealConfigSettings tempObj = new SelfHealConfigSettings();
            tempObj.AutoInstallUpdates = true;
            tempObj.AutoInstallOnlyCriticalUpdates = false;
            tempObj.PELVOVANCareUpdates = true;
            tempObj.EnableSelfUpdate = true;
            if (File.Exists(_configFile))
            {                

                try
                {
                    StreamReader stream = new StreamReader(_configFile);
                    XmlReader reader = XmlReader.Create(stream);
                    // Matches elements by name anywhere in the document. A missing value attribute
                    // reads as "False", and a value bool.Parse rejects throws into the catch,
                    // leaving the flags read so far.
                    while (reader.Read())
                    {
                        if (reader.Name == AUTO_INSTALL_UPDATES)
                        {
                            string attribute = string.Format("{0}", reader[VALUE] ?? false.ToString());
                            tempObj.AutoInstallUpdates = bool.Parse(attribute);
                        }
                        if (reader.Name == AUTO_INSTALL_ONLY_CRITICAL_UPDATES)
                        {
                            string attribute = string.Format("{0}", reader[VALUE] ?? false.ToString());
                            tempObj.AutoInstallOnlyCriticalUpdates = bool.Parse(attribute);
                        }
                        if (reader.Name == VAIOCARE_UPDATES)
                        {
                            string attribute = string.Format("{0}", reader[VALUE] ?? false.ToString());
                            tempObj.PELVOVANCareUpdates = bool.Parse(attribute);
                        }
                        if (reader.Name == ENABLE_SELF_UPDATE)
                        {
                            string attribute = string.Format("{0}", reader[VALUE] ?? false.ToString());
                            tempObj.EnableSelfUpdate = bool.Parse(attribute);
                        }
                    }
                    stream.Close();
                    reader.Close();                  
                }
                catch { }
            }
            else
            {
                try
                {
                    tempObj = GetDefaultSettingValue(true);
                }
                catch { }
            }


            return tempObj;
        }

        /// <summary>
        /// Writes by position, not by name: the first child of SoftwareUpdateSetting gets the
        /// auto-install flag, then its next three siblings get the other three in the order below.
        /// A missing or unloadable file is left as it is.
        /// </summary>
        void SaveSettingToFile(SelfHealConfigSettings setting, bool restore)
        {
            string autoInstallUpdate = "false", criticalUpdate = "false", pelvovanCareUpdate = "false", selfUpdate = "false";
            if (setting.AutoInstallUpdates)
                autoInstallUpdate = "true";
            if (setting.AutoInstallOnlyCriticalUpdates)
                criticalUpdate = "true";
            if (setting.PELVOVANCareUpdates)
                pelvovanCareUpdate = "true";
            if (setting.EnableSelfUpdate)
                selfUpdate = "true";
            try
            {              
                PELVOVANCare.Utilities.KeyUtilities.XMLWrapper configFile = new PELVOVANCare.Utilities.KeyUtilities.XMLWrapper();
                if (File.Exists(_configFile) && configFile.LoadXmlFile(_configFile))
                {
                    PELVOVANCare.Utilities.KeyUtilities.XMLWrapper next = configFile.FindChild(SETTING_NODE_NAME);

                    if (null != next && next.FirstChild2())
                    {
                        next = SetChildNodeValue(next, autoInstallUpdate);
                        next = SetChildNodeValue(next, criticalUpdate);
                        next = SetChildNodeValue(next, pelvovanCareUpdate);
                        next = SetChildNodeValue(next, selfUpdate);
                    }
                    configFile.GetRoot2();

                    configFile.SaveXml(_configFile);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets the value attribute, skipping empty values, and returns the next sibling. A null
        /// node passes through, so a setting element with fewer children just stops the remaining
        /// writes.
        /// </summary>
        PELVOVANCare.Utilities.KeyUtilities.XMLWrapper SetChildNodeValue(PELVOVANCare.Utilities.KeyUtilities.XMLWrapper xml, string value)
        {
            if (xml != null)
            {

                if (!String.IsNullOrEmpty(value))
                {
                    xml.UpdateAttribute(VALUE, value);
                }
                xml = xml.NextSibling();
            }
            return xml;
        }

        /// <summary>
        /// Fetches the localization support from the application service if the import has not
        /// filled it yet.
        /// </summary>
        string GetLangregionPath()
        {
            if (_localizationSupport == null)
            {
                _localizationSupport = PELVOVANCareToolkit.App.AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.Localization.ILocalizationSupport>();
            }
            return _localizationSupport.GetLangPath();
        }
    }
}

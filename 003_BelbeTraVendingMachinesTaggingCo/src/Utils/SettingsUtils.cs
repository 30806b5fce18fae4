/*
 * Reads per-machine settings from the exe's configuration file. A specificMachineConfiguration
 * section holds one machineSettings element per machine type, each with a list of name and value
 * settings. MachineSettingsFor opens the configuration beside this assembly and picks the entry
 * whose machineType equals the enum value. SettingsCollection then returns raw strings or parses
 * them with en-US rules.
 */
using System;
using System.Configuration;
using System.Linq;

namespace BelbeTra.VendingMachines.Tagging.Core.Utils {
    public class SettingsUtils {
        public static MachineSettings MachineSettingsFor(MachineType type) {
            // The file is opened anew on every call, and nothing is cached here.
            var section = (SpecificMachineConfiguration)ConfigurationManager.OpenExeConfiguration(typeof(SettingsUtils).Assembly.Location).GetSection("specificMachineConfiguration");
            // Compares against the enum's integer value. It gives null when no entry matches, so a
            // caller reading .Settings then gets a NullReferenceException.
            return section.SpecificMachineSettings.OfType<MachineSettings>().Where(s => s.MachineType == (int)type).FirstOrDefault();
        }
    }

    public class SpecificMachineConfiguration : ConfigurationSection {
        [ConfigurationProperty ("specificMachineSettings"), ConfigurationCollection(typeof(SpecificMachineSettingsCollection), AddItemName = "machineSettings")]
        public SpecificMachineSettingsCollection SpecificMachineSettings {
            get {
                 return this["specificMachineSettings"] as SpecificMachineSettingsCollection;
            }
        }
    }

    /// <summary>
    /// Entries are keyed by their integer machineType, as GetElementKey returns it.
    /// </summary>
    [ConfigurationCollection(typeof(MachineSettings), AddItemName = "machineSettings", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class SpecificMachineSettingsCollection : ConfigurationElementCollection {
        public MachineSettings this[int index] {
            get {
                return (MachineSettings)BaseGet(index);
            }
            // Replaces the entry at index: any existing entry there is removed first, then the new
            // one is inserted at the same place.
            set {
                if (BaseGet(index) != null) {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        public void Add(MachineSettings machineSettings) {
            BaseAdd(machineSettings);
        }
        public void Clear() {
            BaseClear();
        }

        protected override ConfigurationElement CreateNewElement() {
            return new MachineSettings();
        }

        protected override object GetElementKey(ConfigurationElement element) {
            return ((MachineSettings)element).MachineType;
        }

        public void Remove(MachineSettings machineSettings) {
            BaseRemove(machineSettings.MachineType);
        }

        public void RemoveAt(int index) {
            BaseRemoveAt(index);
        }

        public void Remove(string name) {
            BaseRemove(name);
        }
    }

    public class MachineSettings : ConfigurationElement {

        [ConfigurationProperty("settings"), ConfigurationCollection(typeof(SettingsCollection), AddItemName = "setting")]
        public SettingsCollection Settings {
            get {
                return this["settings"] as SettingsCollection;
            }
        }

        /// <summary>
        /// A required key limited to 0 through 5, so a machineType outside that range fails
        /// validation.
        /// </summary>
        [ConfigurationProperty("machineType", IsRequired = true, IsKey = true), IntegerValidator(MinValue = 0, MaxValue = 5)]
        public int MachineType {
            get {
                return (int)this["machineType"];
            }
            set {
                this["machineType"] = value;
            }
        }
    }

    /// <summary>
    /// One setting of a machine: its name, the key in SettingsCollection, and its text value.
    /// </summary>
    public class SettingElement : ConfigurationElement {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name {
            get {
                return (string)this["name"];
            }
            set {
                this["name"] = value;
            }
        }

        [ConfigurationProperty("value")]
        public string Value {
            get {
                return (string)this["value"];
            }
            set {
                this["value"] = value;
            }
        }
    }

    [ConfigurationCollection(typeof(SettingElement), AddItemName = "setting", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class SettingsCollection : ConfigurationElementCollection {
        /// <summary>
        /// en-US makes '.' the decimal separator whatever the system culture. Through
        /// SettingAs&lt;double&gt;, "1.5" reads as 1.5, while "1,5" reads as 15 because the comma
        /// is taken as a group separator.
        /// </summary>
        System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");

        public SettingElement this[int index] {
            get {
                return (SettingElement)BaseGet(index);
            }
            set {
                if (BaseGet(index) != null) {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        /// <summary>
        /// Gives the raw string, or null for an unknown name.
        /// </summary>
        public string this[string key] {
            get {
                var settings = (SettingElement)BaseGet(key);
                if (settings != null) {
                    return settings.Value;
                } 
                return null;
            }
        }

        /// <summary>
        /// Converts with Convert.ChangeType, so T must be IConvertible. A value that doesn't parse
        /// throws FormatException.
        /// </summary>
        public T SettingAs<T>(string key) {
            var settings = (SettingElement)BaseGet(key);
            if (settings != null) {
                // Read with en-US, as SettingAsPointD3D is. A missing key gives default(T), such
                // as 0.0.
                return (T)Convert.ChangeType(settings.Value, typeof(T), culture);
            }
            return default(T);
        }

        /// <summary>
        /// Returns null for an unknown name. PetPrintKiosk assigns these results to printer
        /// positions as they are.
        /// </summary>
        public BelbeTra.CNC.PointD3D SettingAsPointD3D(string key) {
            var settings = (SettingElement)BaseGet(key);
            if (settings != null) {
                return BelbeTra.CNC.PointD3D.Parse(settings.Value, culture);
            }
            return null;
        }

        public void Add(SettingElement settingConfig) {
            BaseAdd(settingConfig);
        }
        public void Clear() {
            BaseClear();
        }

        protected override ConfigurationElement CreateNewElement() {
            return new SettingElement();
        }

        /// <summary>
        /// Settings are keyed by name, which is the key that string lookups use.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element) {
            return ((SettingElement)element).Name;
        }

        public void Remove(SettingElement settingConfig) {
            BaseRemove(settingConfig.Name);
        }

        public void RemoveAt(int index) {
            BaseRemoveAt(index);
        }

        public void Remove(string name) {
            BaseRemove(name);
        }
    }
}

// Stand-in for the outside Netis.Core library (namespace Netis.Core.Services): the service registry,
// the settings, log and keyboard services that the LanTalk programs call. Only the called members.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Netis.Core.Helpers;

namespace Netis.Core.Services
{
    public interface IService
    {
        void Initialize();
    }

    public class ServiceManager
    {
        private static readonly ServiceManager instance = new ServiceManager();
        private readonly List<IService> services = new List<IService>();

        public static ServiceManager Instance { get { return instance; } }

        public void AddService(IService service)
        {
            if (!services.Contains(service))
                services.Add(service);
        }

        public void InitializeServices()
        {
            foreach (IService service in services)
                service.Initialize();
        }

        public IService GetService(Type type)
        {
            return services.FirstOrDefault(s => type.IsInstanceOfType(s));
        }
    }

    /// <summary>
    /// Settings by section and key, kept in an XML file:
    /// &lt;Settings&gt;&lt;Section name=".."&gt;&lt;Setting key=".." value=".." /&gt;...
    /// </summary>
    public class SettingService : IService
    {
        private static readonly SettingService instance = new SettingService();
        private readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();

        public static SettingService Instance { get { return instance; } }

        public string SettingsFile { get; set; } = "Settings.xml";

        /// <summary>The folder of the settings file, where the other data files are kept too.</summary>
        public string SettingsFolder
        {
            get { return Path.GetDirectoryName(Path.GetFullPath(SettingsFile)); }
        }

        public void Initialize()
        {
            lock (sections)
            {
                sections.Clear();
                if (!File.Exists(SettingsFile))
                    return;
                foreach (XElement section in XDocument.Load(SettingsFile).Root.Elements("Section"))
                    foreach (XElement setting in section.Elements("Setting"))
                        Section((string)section.Attribute("name"))[(string)setting.Attribute("key")] = (string)setting.Attribute("value");
            }
        }

        public T GetSetting<T>(string key, T defaultValue, string section)
        {
            string value;
            lock (sections)
            {
                if (!Section(section).TryGetValue(key, out value))
                    return defaultValue;
            }
            try
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        public void SetSetting<T>(string key, T value, string section)
        {
            lock (sections)
                Section(section)[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void SaveSettingsToFile()
        {
            XElement root;
            lock (sections)
                root = new XElement("Settings", sections.Select(s => new XElement("Section", new XAttribute("name", s.Key),
                    s.Value.Select(v => new XElement("Setting", new XAttribute("key", v.Key), new XAttribute("value", v.Value))))));
            Directory.CreateDirectory(SettingsFolder);
            root.Save(SettingsFile);
        }

        private Dictionary<string, string> Section(string name)
        {
            Dictionary<string, string> section;
            if (!sections.TryGetValue(name, out section))
                sections[name] = section = new Dictionary<string, string>();
            return section;
        }
    }

    /// <summary>
    /// Appends timestamped lines to the log file (LanTalk.log beside the settings file).
    /// </summary>
    public class LogService : IService
    {
        private static readonly LogService instance = new LogService();

        public static LogService Instance { get { return instance; } }

        public string LogFile
        {
            get { return Path.Combine(SettingService.Instance.SettingsFolder, "LanTalk.log"); }
        }

        public void Initialize()
        {
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        public void Error(string message, string stackTrace)
        {
            Write("ERROR", message + Environment.NewLine + stackTrace);
        }

        private void Write(string level, string message)
        {
            lock (this)
                File.AppendAllText(LogFile, CoreCommon.ToShortHourDate(DateTime.Now) + " " + level + " " + message + Environment.NewLine);
        }
    }

    /// <summary>
    /// Stand-in: a global Win32 keyboard hook cannot exist on this machine, so Kbh stays null and
    /// the callers, which check it, use the form's own key handling (see BaseForm).
    /// </summary>
    public class KeyboardService : IService
    {
        private static readonly KeyboardService instance = new KeyboardService();

        public static KeyboardService Instance { get { return instance; } }

        public KeyboardHook Kbh { get { return null; } }

        public void Initialize()
        {
        }
    }
}

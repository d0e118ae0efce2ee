/*
 * Keeps the known users in memory by name and reads or writes them as Users.xml in the settings
 * folder. Load replaces the whole content, and Save writes a snapshot taken under the lock. Both
 * lock Users, as ChatServer does, so that object is the one lock for the store.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

using Netis.Core.Services;

namespace LanTalk.Core
{
    public class UserData
    {
        /// <summary>The password, encrypted with Smc.</summary>
        public string Pwd;
        public IPAddress LastIp = IPAddress.None;
        public DateTime LastSeen;
        public DateTime Registered;
    }

    /// <summary>
    /// Known users by name; enumerates DictionaryEntry (name, UserData).
    /// </summary>
    public class UserDictionary : DictionaryBase
    {
        public UserData this[string name]
        {
            // An unknown name gives null, and the setter adds or replaces an entry. A null name
            // throws, because the store is a Hashtable.
            get { return (UserData)Dictionary[name]; }
            set { Dictionary[name] = value; }
        }

        public void Remove(string name)
        {
            Dictionary.Remove(name);
        }
    }

    /// <summary>
    /// The user store: Users.xml beside the settings file.
    /// </summary>
    public class UserManager
    {
        private static readonly UserManager instance = new UserManager();

        public static UserManager Instance { get { return instance; } }

        public UserDictionary Users { get; } = new UserDictionary();

        public string UsersFile
        {
            get { return Path.Combine(SettingService.Instance.SettingsFolder, "Users.xml"); }
        }

        public void Load()
        {
            lock (Users)
            {
                // Cleared before the existence check, so a missing file leaves the store empty.
                Users.Clear();
                if (!File.Exists(UsersFile))
                    return;
                foreach (XElement user in XDocument.Load(UsersFile).Root.Elements("User"))
                {
                    // A repeated name keeps its last entry. A missing attribute reaches Parse as
                    // null and throws, which stops Load with the earlier users already in place.
                    Users[(string)user.Attribute("name")] = new UserData
                    {
                        Pwd = (string)user.Attribute("pwd"),
                        LastIp = IPAddress.Parse((string)user.Attribute("lastIp")),
                        LastSeen = DateTime.Parse((string)user.Attribute("lastSeen"), CultureInfo.InvariantCulture),
                        Registered = DateTime.Parse((string)user.Attribute("registered"), CultureInfo.InvariantCulture)
                    };
                }
            }
        }

        public void Save()
        {
            XElement root;
            // The "s" format drops fractions of a second and matches the invariant parse in Load.
            // A null Pwd is written, and later read back, as an empty string.
            lock (Users)
                root = new XElement("Users", Users.Cast<DictionaryEntry>().Select(e => new XElement("User",
                    new XAttribute("name", e.Key),
                    new XAttribute("pwd", ((UserData)e.Value).Pwd ?? string.Empty),
                    new XAttribute("lastIp", ((UserData)e.Value).LastIp),
                    new XAttribute("lastSeen", ((UserData)e.Value).LastSeen.ToString("s")),
                    new XAttribute("registered", ((UserData)e.Value).Registered.ToString("s")))));
            root.Save(UsersFile);
        }

        public void Remove(string name)
        {
            lock (Users)
                Users.Remove(name);
        }
    }
}

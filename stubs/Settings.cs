// Replacements of the SDK's settings: registry values under HKLM\SOFTWARE\Zentevik\SpeechExec, user settings from
// <SEERoot>/SystemConfiguration/PSP.SpeechExec.SystemDefaultSettings.xml, and the e-mail profiles they hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Xml.Linq;
using EASendMail;
using Microsoft.Win32;
using SpExec.Common.Profiles;
using SpExec.Common.Profiles.Delivery;
using SpExec.Core.Email.Profiles;

namespace Zentevik.GALNENIA.SpeechExec.Common.SystemSettings
{
    public class CommonRegistrySettings
    {
        public const string RegistryKeyPath = @"SOFTWARE\Zentevik\SpeechExec";

        public static CommonRegistrySettings CommonInstance { get; } = new CommonRegistrySettings();

        /// <summary>Root of the configuration folders; the program's folder when the registry names none.</summary>
        public string SEERoot => GetRegValue(Registry.LocalMachine, "SEERoot") as string ?? AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Mono's registry loses values when threads use it at once: each use takes this lock.</summary>
        public static readonly object RegistryLock = new object();

        public object GetRegValue(RegistryKey root, string name)
        {
            lock (RegistryLock)
            using (var key = root.OpenSubKey(RegistryKeyPath))
            {
                return key?.GetValue(name);
            }
        }
    }

    public enum SettingIDs
    {
        Enterprise_LicenseServerName,
        Enterprise_LicenseServerPort,
        Rules_EnableTemplates,
        Rules_DefaultTemplatePath,
        Rules_UserTemplates,
        SR_QueueForEnterpriseFolder,
        SR_QueueForEnterpriseWatchFirstLevelSubfolders,
        SR_QueueForEnterpriseWatchedSubfolderLevels,
        SR_QueueAutoRetryNospeechIdxEnabled,
        SR_QueueAutoRetryNospeechIdxMaxRetryCount,
        SR_Server_Dragon_AttemptServiceRestartMode,
        SR_Server_Dragon_AttemptServiceRestartAfterXMinutes,
        SR_Server_Dragon_UseCustomDragonProfileFolderPath,
        SR_Server_Dragon_CustomDragonProfileFolderPath,
        WL_EMailProfiles
    }

    public class SettingItem
    {
        public SettingItem(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public int IntValue => int.TryParse(Value, out var value) ? value : 0;

        public bool BoolValue => Value == "1" || bool.TryParse(Value, out var value) && value;
    }

    /// <summary>Reads the settings file at each call, so that a changed file takes effect at once.</summary>
    public class UserSettingsController
    {
        public static UserSettingsController I { get; } = new UserSettingsController();

        private static XElement Load()
        {
            var path = Path.Combine(CommonRegistrySettings.CommonInstance.SEERoot, "SystemConfiguration", "PSP.SpeechExec.SystemDefaultSettings.xml");
            return File.Exists(path) ? XElement.Load(path) : new XElement("Settings");
        }

        public SettingItem GetStringItem(SettingIDs id) =>
            new SettingItem((string)Load().Elements("Setting").FirstOrDefault(e => (string)e.Attribute("id") == id.ToString()) ?? "");

        public SettingItem GetIntItem(SettingIDs id) => GetStringItem(id);

        public SettingItem GetBoolItem(SettingIDs id) => GetStringItem(id);

        public ProfileCollection GetProfileColl(SettingIDs id)
        {
            var profiles = Load().Element(id.ToString());
            return profiles == null ? null : new ProfileCollection(profiles.Elements("SmtpProfile").Select(e => new SmtpProfile
            {
                Name = (string)e.Attribute("name"),
                Server = (string)e.Attribute("server"),
                Port = (int?)e.Attribute("port") ?? 25,
                SenderAddress = (string)e.Attribute("sender")
            }));
        }

        public string GetEncryptionPassword(string author) =>
            (string)Load().Elements("EncryptionPassword").FirstOrDefault(e => (string)e.Attribute("author") == author);
    }
}

namespace SpExec.Common.Profiles
{
    public class ProfileCollection
    {
        private readonly List<EMailProfileBase> _profiles;

        public ProfileCollection(IEnumerable<EMailProfileBase> profiles)
        {
            _profiles = profiles.ToList();
        }

        public EMailProfileBase this[string name] => _profiles.FirstOrDefault(p => p.Name == name);

        public bool Exists(string name) => this[name] != null;
    }
}

namespace SpExec.Common.Profiles.Delivery
{
    public class EMailProfileBase
    {
        public string Name { get; set; }

        public string Server { get; set; }

        public int Port { get; set; }
    }
}

namespace SpExec.Core.Email.Profiles
{
    public class SmtpProfile : EMailProfileBase
    {
        public string SenderAddress { get; set; }

        /// <summary>Sends the mails over one connection to the profile's server.</summary>
        public void ConnectAndSendMultiple(IEnumerable<SmtpMail> mails)
        {
            int count = 0;
            using (var client = new SmtpClient(Server, Port))
            {
                foreach (var mail in mails)
                {
                    client.Send(new MailMessage(mail.From, mail.To, mail.Subject, mail.TextBody));
                    count++;
                }
            }
            Zentevik.GALNENIA.SpeechExec.Trace.Log($"Sent {count} mail(s) through {Server}:{Port}.");
        }
    }
}

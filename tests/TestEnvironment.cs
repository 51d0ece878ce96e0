/*
 * Gives each test a temporary root with settings, input, configuration and property folders, a
 * registry key whose SEERoot points at that root, and console output captured into a string.
 * Settings and Extra are written to the settings XML only when Save is called, and registry values
 * take effect as soon as they are set. Dispose restores the console, deletes the registry key and
 * removes the root folder. Parallel test runs are turned off because all tests share that
 * machine-wide registry key and Console.Out. RunningService starts the server's worker on a task
 * and stops it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;
using Zentevik.GALNENIA.SpeechExec.Common.Audio.SupportedFormats;
using Zentevik.GALNENIA.SpeechExec.Common.SystemSettings;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SEEDNSSrServerImpl.Tests
{
    /// <summary>
    /// A temporary SEERoot with its settings file and input folder, the registry key pointing at it, and the captured log.
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        /// <summary>
        /// Captured before the constructor redirects the console, so Dispose can put it back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// The writer is locked while Log reads, so a read doesn't overlap a write made through
        /// this wrapper.
        /// </summary>
        private readonly TextWriter _synchronizedLog;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "srs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each entry is written by Save as a Setting element, with the key as its id attribute and
        /// the value as its text.
        /// </summary>
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        /// <summary>
        /// Saved after the settings; AddSmtpProfile adds its element here, so later saves keep it.
        /// </summary>
        public readonly List<XElement> Extra = new List<XElement>();

        public TestEnvironment()
        {
            Directory.CreateDirectory(InputFolder);
            Directory.CreateDirectory(Path.Combine(Root, "SystemConfiguration"));
            Directory.CreateDirectory(Path.Combine(Root, "DictationProperties"));
            // The DictationProperties folder is created first because File.Copy doesn't create the
            // target folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PropertyConfigurationFile), Path.Combine(Root, PropertyConfigurationFile));
            Settings["SR_QueueForEnterpriseFolder"] = InputFolder;
            Settings["Enterprise_LicenseServerName"] = "localhost";
            Settings["Enterprise_LicenseServerPort"] = "27000";
            // Deletes values left over from earlier runs before SEERoot is set.
            ClearRegistry();
            SetRegistry("SEERoot", Root);
            Save();
            _synchronizedLog = TextWriter.Synchronized(_log);
            Console.SetOut(_synchronizedLog);
        }

        public static TestEnvironment WithEngine()
        {
            var env = new TestEnvironment();
            env.SetRegistry("DragonProduct", "Professional");
            env.SetRegistry("DragonVersion", "15.6");
            return env;
        }

        public const string PropertyConfigurationFile = "DictationProperties/PSP.SpeechExec.DictationPropConfiguration.xml";

        public string InputFolder => Path.Combine(Root, "input");

        public string Log
        {
            get
            {
                lock (_synchronizedLog)
                {
                    return _log.ToString();
                }
            }
        }

        /// <summary>
        /// The value's type decides how it is stored: a string becomes a string value and an int
        /// becomes a DWORD. The lock is the one the registry settings code under test uses.
        /// </summary>
        public void SetRegistry(string name, object value)
        {
            lock (CommonRegistrySettings.RegistryLock)
            using (var key = Registry.LocalMachine.CreateSubKey(CommonRegistrySettings.RegistryKeyPath))
            {
                key.SetValue(name, value);
            }
        }

        private static void ClearRegistry()
        {
            lock (CommonRegistrySettings.RegistryLock)
            {
                // Passing false means no exception is thrown when the key doesn't exist.
                Registry.LocalMachine.DeleteSubKeyTree(CommonRegistrySettings.RegistryKeyPath, false);
            }
        }

        public void Save()
        {
            // Rewrites the whole file each time. For example, a port of 27000 becomes a Setting
            // element with id Enterprise_LicenseServerPort and the text 27000, and any Extra
            // elements follow.
            new XElement("Settings", Settings.Select(s => new XElement("Setting", new XAttribute("id", s.Key), s.Value)), Extra)
                .Save(Path.Combine(Root, "SystemConfiguration", "PSP.SpeechExec.SystemDefaultSettings.xml"));
        }

        public void AddSmtpProfile(int port)
        {
            Extra.Add(new XElement("WL_EMailProfiles", new XElement("SmtpProfile", new XAttribute("name", "SRServer_SMTP"),
                new XAttribute("server", "127.0.0.1"), new XAttribute("port", port), new XAttribute("sender", "srserver@localhost"))));
            Save();
        }

        /// <summary>Writes the audio, then moves its .dff in beside it; returns the audio path.</summary>
        public string AddDictation(string name, int samples, string extension = ".wav", string author = "DEMO", bool encrypted = false)
        {
            // Each sample is two bytes of 16-bit mono, so 16000 samples give 32000 zero bytes,
            // which is one second at 16 kHz. Files that aren't .wav get the same bytes with no
            // header.
            var audioPath = Path.Combine(InputFolder, name + extension);
            Directory.CreateDirectory(Path.GetDirectoryName(audioPath));
            if (extension == ".wav")
            {
                WaveFile.Write(audioPath, SupportedAudioFormats.PCM16kHzMono.WaveFormatEx, new byte[samples * 2]);
            }
            else
            {
                File.WriteAllBytes(audioPath, new byte[samples * 2]);
            }
            // The .dff is written under Root and then moved in, so it only appears in the input
            // folder once it is complete.
            var temporary = Path.Combine(Root, Guid.NewGuid() + ".tmp");
            new XElement("Dictation", Property("Author", author), Property("Encrypted", encrypted ? "Yes" : "No")).Save(temporary);
            File.Move(temporary, Path.ChangeExtension(audioPath, ".dff"));
            return audioPath;
        }

        private static XElement Property(string id, string value) => new XElement("Property", new XAttribute("id", id), value);

        /// <summary>The dictation's properties, read again while the service is rewriting the file.</summary>
        public static Dictionary<string, string> Properties(string audioPath)
        {
            // A read that hits a half-written file throws XmlException and is retried after 50 ms;
            // the exception on the 20th attempt is not caught. Other exceptions are thrown at
            // once.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return XElement.Load(Path.ChangeExtension(audioPath, ".dff")).Elements("Property").ToDictionary(e => (string)e.Attribute("id"), e => e.Value);
                }
                catch (System.Xml.XmlException) when (attempt < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // The condition is tested before any sleep, so it returns true at once if the
            // condition already holds. Otherwise it polls every 50 ms until the deadline and then
            // returns false.
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            // Dispose restores the console first, so output from the cleanup goes to the real
            // console.
            Console.SetOut(_console);
            ClearRegistry();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// SRSServerMain's worker, begun at StartThreadWork (behind the licence check), stopped with the base class's Stop.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        public readonly SRSServerMain Server = new SRSServerMain(200);
        public readonly Task Worker;

        public RunningService(Action<SRSServerMain> prepare = null)
        {
            // The prepare action runs before the worker starts, so it can set fields with Set
            // before startup reads them.
            prepare?.Invoke(Server);
            Worker = Task.Run(() => Server.StartThreadWork());
            // Returns once the worker has set this private field or has ended, for example on a
            // failed precondition. It waits at most the default 20 seconds, and the result is
            // ignored.
            TestEnvironment.WaitUntil(() => Field<object>("_dragonProfileCloser") != null || Worker.IsCompleted);
        }

        public T Field<T>(string name) => (T)Get(Server, name);

        /// <summary>
        /// Looks only at fields declared on the object's own runtime type, since private fields of
        /// base classes are not returned. An unknown name makes GetField return null, and the next
        /// call then throws.
        /// </summary>
        public static object Get(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        public static void Set(object owner, string name, object value) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);

        public void Dispose()
        {
            Server.Stop();
            // The result of the wait is ignored, so a worker still running after 30 seconds does
            // not fail Dispose.
            Worker.Wait(30000);
        }
    }
}

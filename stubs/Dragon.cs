// Plain stand-in of the Dragon engine (not rebuilt). The installed product, its version, the EU flag and the roaming
// directories come from the registry values DragonProduct, DragonVersion, DragonIsEU and DragonRoamingDirectories
// under HKLM\SOFTWARE\Zentevik\SpeechExec. Recognition opens the author's profile, measures the audio and writes the
// result beside it as a .txt file.
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Zentevik.GALNENIA.SpeechExec.Common.Audio.SupportedFormats;
using Zentevik.GALNENIA.SpeechExec.Common.SystemSettings;
using Zentevik.GALNENIA.SpeechExec.Recognition.Dragon;
using Zentevik.GALNENIA.SpeechExec.Recognition.Helpers;

namespace Zentevik.GALNENIA.SpeechExec.Recognition.Helpers
{
    public static class SingletonManager
    {
        public static DragonWrapper DragonWrapper { get; } = new DragonWrapper();

        public static DragonEnvironment DragonEnvironment { get; } = new DragonEnvironment();
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Recognition.Dragon
{
    public class ProductInfo
    {
        public enum DragonProductType
        {
            None,
            Professional,
            DMPE4
        }

        public ProductInfo(string product, bool isEU)
        {
            Enum.TryParse(product, out DragonProductType type);
            DragonProduct = type;
            IsDMPE4VersionEU = isEU;
        }

        public DragonProductType DragonProduct { get; }

        public bool IsDMPE4VersionEU { get; }
    }

    public class DragonEnvironment
    {
        internal static object RegistryValue(string name) => CommonRegistrySettings.CommonInstance.GetRegValue(Registry.LocalMachine, name);

        private static Version DragonVersion => Version.TryParse(RegistryValue("DragonVersion") as string, out var version) ? version : new Version(0, 0);

        public bool IsDragonInstalled => RegistryValue("DragonProduct") is string;

        public ProductInfo DragonProductInfo => new ProductInfo(RegistryValue("DragonProduct") as string, RegistryValue("DragonIsEU") is int isEU && isEU != 0);

        public int DragonMajorVersion => DragonVersion.Major;

        public int DragonMinorVersion => DragonVersion.Minor;
    }

    public class DragonCustomProfileFolderOptions
    {
        public bool UseCustomDragonProfileFolderPath { get; set; }

        public string CustomDragonProfileFolderPath { get; set; }
    }

    public class DragonWrapper
    {
        private bool _isEngineInitialized;

        public static bool DenyCompatibilityModuleReparation { get; set; }

        public static DragonCustomProfileFolderOptions CustomDragonProfilePathOptions { get; private set; }

        public static void SetCustomDragonProfilePathOptions(DragonCustomProfileFolderOptions options) => CustomDragonProfilePathOptions = options;

        /// <summary>The author whose profile is open, or null.</summary>
        public string ActualDragonProfile { get; private set; }

        public bool IsRoamingUsed => GetRoamingUserNetworkDirectories().Length > 0;

        public string[] GetRoamingUserNetworkDirectories() =>
            (DragonEnvironment.RegistryValue("DragonRoamingDirectories") as string ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        public void InitializeEngine()
        {
            if (!SingletonManager.DragonEnvironment.IsDragonInstalled)
            {
                throw new InvalidOperationException("No Dragon engine is installed (registry value DragonProduct is not set).");
            }
            _isEngineInitialized = true;
        }

        /// <summary>Returns the recognized text, or null when the audio holds no samples.</summary>
        public string Recognize(string author, string profileFolderPath, string audioFilePath)
        {
            if (!_isEngineInitialized)
            {
                throw new InvalidOperationException("The Dragon engine is not initialized.");
            }
            if (ActualDragonProfile != author)
            {
                CloseUser(save: true);
                var folder = CustomDragonProfilePathOptions?.UseCustomDragonProfileFolderPath == true
                    ? CustomDragonProfilePathOptions.CustomDragonProfileFolderPath : profileFolderPath;
                Trace.Log($"Dragon profile '{author}' opened from '{folder}'.");
                ActualDragonProfile = author;
            }
            byte[] data = WaveFile.Read(audioFilePath, out var format);
            int samples = data.Length / Math.Max(1, format.nChannels * format.wBitsPerSample / 8);
            if (samples == 0)
            {
                return null;
            }
            string text = $"{samples} samples, {(double)samples / format.nSamplesPerSec:0.00} s of audio at {format.nSamplesPerSec} Hz";
            File.WriteAllText(Path.ChangeExtension(audioFilePath, ".txt"), text);
            return text;
        }

        public void DeinitializeCustom() => Trace.Log("Dragon custom words deinitialized.");

        public void CloseUser(bool save)
        {
            if (ActualDragonProfile != null)
            {
                Trace.Log($"Dragon profile '{ActualDragonProfile}' " + (save ? "saved and closed." : "closed."));
            }
            ActualDragonProfile = null;
        }

        public void DetachMakeChangesOfflineEventHandler() => Trace.Log("Dragon offline changes handler detached.");

        public void DeInitialize()
        {
            CloseUser(save: false);
            _isEngineInitialized = false;
        }
    }

    /// <summary>Keeps the engine awake: checks it once a minute.</summary>
    public class DragonPinger
    {
        private readonly Timer _timer;

        public DragonPinger(bool start)
        {
            _timer = new Timer(_ => Trace.LogDebug($"Dragon ping: installed {SingletonManager.DragonEnvironment.IsDragonInstalled}"),
                null, start ? 0 : Timeout.Infinite, 60000);
        }

        public void Stop()
        {
            _timer.Dispose();
            Trace.Log("Dragon pinger stopped.");
        }
    }
}

// Replacements of the SDK's dictation handling: a dictation is an audio file (.wav, or .dss that needs conversion)
// with its properties in a .dff file (XML) beside it. The codec is not rebuilt: the conversion stand-in writes the
// source bytes as the samples of a WAV file in the target format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Zentevik.GALNENIA.SpeechExec.Common;
using Zentevik.GALNENIA.SpeechExec.Common.Audio.SupportedFormats;
using Zentevik.GALNENIA.SpeechExec.Common.Constants;
using Zentevik.GALNENIA.SpeechExec.Common.EventHandling;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.AudioPreprocessing.ErrorHandling;

namespace Zentevik.GALNENIA.SpeechExec.Shared
{
    public delegate void TemplatedVoidDelegate<T>(T argument);
}

namespace Zentevik.GALNENIA.SpeechExec.Common.Constants
{
    public enum enBasicTypes
    {
        eBTInt,
        eBTString,
        eBTBool
    }

    public enum enStringEditTypes
    {
        NoSimpleEdit
    }

    public enum enDictationState
    {
        eDSNone,
        eDSRejectedBySpeechRecognition
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Common
{
    public enum enAudioFormat
    {
        eCELP8kHzMono
    }

    public class WAVEFORMATEX
    {
        public static readonly WAVEFORMATEX Empty = new WAVEFORMATEX();

        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public short wBitsPerSample;
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Common.EventHandling
{
    public class ConversionProgressEventArgs : EventArgs
    {
        public ConversionProgressEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        public int ProgressPercentage { get; }

        public bool Cancel { get; set; }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Recognition.Offline.AudioPreprocessing.ErrorHandling
{
    public class AudioPreprocessingException : Exception
    {
        public AudioPreprocessingException(string message)
            : base(message)
        {
        }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Common.Audio.SupportedFormats
{
    public class SupportedAudioFormats
    {
        public static readonly SupportedAudioFormats CELP8kHzMono = new SupportedAudioFormats(0x0070, 8000, 16);
        public static readonly SupportedAudioFormats PCM16kHzMono = new SupportedAudioFormats(1, 16000, 16);

        private SupportedAudioFormats(short formatTag, int samplesPerSecond, short bitsPerSample)
        {
            WaveFormatEx = new WAVEFORMATEX { wFormatTag = formatTag, nChannels = 1, nSamplesPerSec = samplesPerSecond, wBitsPerSample = bitsPerSample };
        }

        public WAVEFORMATEX WaveFormatEx { get; }
    }

    public static class WaveFile
    {
        public static void WriteHeader(BinaryWriter writer, WAVEFORMATEX format, int dataLength)
        {
            int blockAlign = format.nChannels * format.wBitsPerSample / 8;
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + dataLength);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write(format.wFormatTag);
            writer.Write(format.nChannels);
            writer.Write(format.nSamplesPerSec);
            writer.Write(format.nSamplesPerSec * blockAlign);
            writer.Write((short)blockAlign);
            writer.Write(format.wBitsPerSample);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataLength);
        }

        public static void Write(string path, WAVEFORMATEX format, byte[] data)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                WriteHeader(writer, format, data.Length);
                writer.Write(data);
            }
        }

        /// <summary>Returns the bytes of the data chunk.</summary>
        public static byte[] Read(string path, out WAVEFORMATEX format)
        {
            format = null;
            using (var reader = new BinaryReader(File.OpenRead(path), Encoding.ASCII))
            {
                if (new string(reader.ReadChars(4)) != "RIFF" || reader.ReadInt32() < 0 || new string(reader.ReadChars(4)) != "WAVE")
                {
                    throw new AudioPreprocessingException($"'{path}' is not a WAV file.");
                }
                while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string chunk = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (chunk == "fmt ")
                    {
                        format = new WAVEFORMATEX { wFormatTag = reader.ReadInt16(), nChannels = reader.ReadInt16(), nSamplesPerSec = reader.ReadInt32() };
                        reader.ReadBytes(6);
                        format.wBitsPerSample = reader.ReadInt16();
                    }
                    else if (chunk == "data" && format != null)
                    {
                        return reader.ReadBytes(size);
                    }
                    reader.BaseStream.Position = next;
                }
            }
            throw new AudioPreprocessingException($"'{path}' has no audio data.");
        }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.DictController
{
    public static class CommonDeclarations
    {
        public class PropertyConfigInfo
        {
            public string sIdentifier, sLabel, sEnumIdentifier;
            public enBasicTypes nType;
            public bool bAuthorInputRequired, bTranscriptionistInputRequired, bEditableForAuthor, bEditableForTranscriptionist,
                bCustomProperty, bDisplayedDirectly, bIsDPM2Property;
            public double dfMin, dfMax;
            public enStringEditTypes nStringSimpleEdit;
        }
    }

    public class CustomDictationProperty
    {
        public CustomDictationProperty(string id, enBasicTypes type)
        {
            ID = id;
            Type = type;
        }

        public string ID { get; }

        public enBasicTypes Type { get; }
    }

    public interface IDictationProperty
    {
        string Author { get; }

        bool IsEncrypted { get; }

        enDictationState State { get; set; }

        /// <summary>Throws when the property is not defined.</summary>
        void SetCustomValue(string id, object value);

        void SaveDictationProperties();
    }

    public interface IDictationFileManager
    {
        event Action<ConversionProgressEventArgs> ConversionProgressEvent;

        WAVEFORMATEX CustomAudioFormat { get; set; }

        void Convert(string fileName, string destinationFolder, enAudioFormat audioFormat, ref string newFileName);
    }

    public class DictationPropertyControl
    {
        public event Action<List<CommonDeclarations.PropertyConfigInfo>, List<string>> InjectCustomProperties;

        /// <summary>The identifiers of the defined properties.</summary>
        public List<string> PropertyNames { get; } = new List<string>();

        /// <summary>Reads the definitions (Property elements with id and type) and lets the handlers add their own.</summary>
        public void InitializeWithMasterDataPropertiesInjected(string configurationFilePath)
        {
            var infos = XElement.Load(configurationFilePath).Elements("Property").Select(e => new CommonDeclarations.PropertyConfigInfo
            {
                sIdentifier = (string)e.Attribute("id"),
                nType = (enBasicTypes)Enum.Parse(typeof(enBasicTypes), (string)e.Attribute("type"))
            }).ToList();
            PropertyNames.AddRange(infos.Select(i => i.sIdentifier));
            InjectCustomProperties?.Invoke(infos, PropertyNames);
        }

        public void GetDictationFileManager(ref IDictationFileManager dictationFileManager)
        {
            dictationFileManager = new DictationFileManager();
        }

        public void GetDictationProperty(string dictationPath, out IDictationProperty dictationProperty)
        {
            dictationProperty = new DictationProperty(this, dictationPath);
        }
    }

    internal class DictationProperty : IDictationProperty
    {
        private readonly DictationPropertyControl _control;
        private readonly string _propertyFilePath;
        private readonly Dictionary<string, string> _values;

        public DictationProperty(DictationPropertyControl control, string dictationPath)
        {
            _control = control;
            _propertyFilePath = Path.ChangeExtension(dictationPath, ".dff");
            _values = XElement.Load(_propertyFilePath).Elements("Property").ToDictionary(e => (string)e.Attribute("id"), e => e.Value);
        }

        private string Get(string id) => _values.TryGetValue(id, out var value) ? value : null;

        public string Author => Get("Author");

        public bool IsEncrypted => PropertyCollectionValueFormatter.I.Formatter.ParseBool(Get("Encrypted"));

        public enDictationState State
        {
            get => Enum.TryParse(Get("State"), out enDictationState state) ? state : enDictationState.eDSNone;
            set => _values["State"] = value.ToString();
        }

        public void SetCustomValue(string id, object value)
        {
            if (!_control.PropertyNames.Contains(id))
            {
                throw new ArgumentException($"The dictation property '{id}' is not defined.", nameof(id));
            }
            _values[id] = PropertyCollectionValueFormatter.I.Formatter.Format(value);
        }

        public void SaveDictationProperties()
        {
            new XElement("Dictation", _values.Select(v => new XElement("Property", new XAttribute("id", v.Key), v.Value))).Save(_propertyFilePath);
        }
    }

    internal class DictationFileManager : IDictationFileManager
    {
        public event Action<ConversionProgressEventArgs> ConversionProgressEvent;

        public WAVEFORMATEX CustomAudioFormat { get; set; }

        public void Convert(string fileName, string destinationFolder, enAudioFormat audioFormat, ref string newFileName)
        {
            byte[] data = File.ReadAllBytes(fileName);
            newFileName = Path.Combine(destinationFolder, Path.GetFileNameWithoutExtension(fileName) + ".wav");
            using (var writer = new BinaryWriter(File.Create(newFileName)))
            {
                WaveFile.WriteHeader(writer, CustomAudioFormat, data.Length);
                int step = Math.Max(1, data.Length / 10);
                for (int offset = 0; offset < data.Length; offset += step)
                {
                    int count = Math.Min(step, data.Length - offset);
                    writer.Write(data, offset, count);
                    var progress = new ConversionProgressEventArgs((int)(100L * (offset + count) / data.Length));
                    ConversionProgressEvent?.Invoke(progress);
                    if (progress.Cancel)
                    {
                        throw new OperationCanceledException("The conversion was canceled.");
                    }
                }
            }
        }
    }
}

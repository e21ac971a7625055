using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using ReSI.Models;
using ReSI.ViewModels;

namespace ReSI.Configurators
{
    /// <summary>
    /// Keeps the config (the MainWindowViewModel and what hangs below it) as an XML file in the
    /// ReSI folder, written with XmlSerializer as the model's attributes declare. The secrets in
    /// it are encrypted by the models themselves, so the file is plain XML.
    /// </summary>
    public static class XmlConfigurator
    {
        public const string ConfigfileName = "ReSI-Config.xml";

        private static readonly object FileLock = new object();

        private static string ConfigFile
        {
            get { return Path.Combine(MainWindowViewModel.ReSIFolder(), ConfigfileName); }
        }

        /// <summary>
        /// Reads the config file. A missing file throws FileNotFoundException, which is how the
        /// first start knows to make a new config.
        /// </summary>
        public static T LoadConfig<T>()
        {
            string file = ConfigFile;
            lock (FileLock)
            {
                if (!File.Exists(file))
                    throw new FileNotFoundException("No config file found.", file);
                using (var stream = File.OpenRead(file))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
        }

        /// <summary>
        /// Writes the config file; in read-only mode nothing is written.
        /// </summary>
        public static void SaveConfig(object config)
        {
            if (AppEnvironment.IsReadOnly())
            {
                Logging.Debug("Read-only mode, config not saved");
                return;
            }
            byte[] xml = Serialize(config);
            lock (FileLock)
            {
                File.WriteAllBytes(ConfigFile, xml);
            }
            Logging.Debug("Config saved to {0}", ConfigFile);
        }

        /// <summary>
        /// True when the serialised model differs from the file, or there is no file.
        /// </summary>
        public static bool IsConfigDirty(object config)
        {
            byte[] xml = Serialize(config);
            string file = ConfigFile;
            lock (FileLock)
            {
                return !File.Exists(file) || !File.ReadAllBytes(file).SequenceEqual(xml);
            }
        }

        /// <summary>
        /// Takes the lock of one object without waiting; false when another thread holds it. The
        /// same thread may take it again, and releases it once per GetLock.
        /// </summary>
        public static bool GetLock(object o)
        {
            return Monitor.TryEnter(o);
        }

        public static void ReleaseLock(object o)
        {
            if (Monitor.IsEntered(o))
                Monitor.Exit(o);
        }

        private static byte[] Serialize(object config)
        {
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    new XmlSerializer(config.GetType()).Serialize(writer, config);
                }
                return stream.ToArray();
            }
        }
    }
}

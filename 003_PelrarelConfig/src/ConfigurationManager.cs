using System;
using System.Linq;
using System.IO;
using Newtonsoft.Json;

namespace Pelrarel.Config
{
    /// <summary>
    /// Class for managing Configuration data.
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// Name of the config file
        /// </summary>
        public static string sConfigFileName = "pelrarel.default.config";

        /// <summary>
        /// Absolute path for AppData Directory
        /// </summary>
        private static string sDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Kontora\PelraRel";

        /// <summary>
        /// Absolute config path including filename
        /// </summary>
        public string sConfigPath = "";

        /// <summary>
        /// Configurationmanager Constructor
        /// </summary>
        public ConfigurationManager()
        {
            // The folder is created up front so that SaveConfig can create the file without a
            // missing-directory error.
            if (!Directory.Exists(sDirectoryPath))
            {
                Directory.CreateDirectory(sDirectoryPath);
            }

            sConfigPath = Path.Combine(sDirectoryPath, sConfigFileName);
        }

        /// <summary>
        /// Load config data to ConfigItem from config file
        /// </summary>
        /// <returns>ConfigItem</returns>
        public ConfigItem LoadConfig()
        {
            ConfigItem configItem = null;

            try
            {
                // A missing file gives null rather than an exception, so callers must check for
                // null.
                if (!File.Exists(sConfigPath))
                {
                    return null;
                }

                string json = "";
                using (StreamReader r = new StreamReader(sConfigPath, System.Text.Encoding.UTF8))
                {
                    string line;
                    // Line breaks are dropped when joining; JSON only allows raw newlines as
                    // whitespace between tokens, so the parsed result is unchanged.
                    while ((line = r.ReadLine()) != null) {
                        json += line;
                    }
                }
                configItem = JsonConvert.DeserializeObject<ConfigItem>(json);
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON, is rethrown with the original exception
                // kept as the inner one.
                throw new Exception("Loading Config failed: " + ex.Message, ex);
            }

            return configItem;
        }

        /// <summary>
        /// Save configData to Config File from ConfigItem
        /// </summary>
        /// <param name="config">ConfigItem</param>
        /// <returns>Success Boolean</returns>
        public bool SaveConfig(ConfigItem config)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(config);

                if (File.Exists(sConfigPath)) 
                {
                    File.Delete(sConfigPath);
                }

                // File.CreateText writes UTF-8, which matches the encoding LoadConfig reads with.
                using (TextWriter tw = File.CreateText(sConfigPath))
                {
                    tw.Write(jsonString);
                }
                // This method never returns false, because every failure is raised as an
                // exception.
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("Saving Config failed: " + ex.Message, ex);
            }
        }
    }
}

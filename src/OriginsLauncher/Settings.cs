using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace OriginsLauncher
{
    /// <summary>The player's choices, from settings.json in the state folder.</summary>
    [DataContract]
    internal sealed class Settings
    {
        [DataMember(Name = "discord")] public string Discord { get; set; }
        [DataMember(Name = "route")] public string Route { get; set; }
        private string m_language;

        /// <summary>The game language: its files are installed and its account server used; "en" when absent.</summary>
        [DataMember(Name = "language")]
        public string Language
        {
            get { return string.IsNullOrEmpty(m_language) ? "en" : m_language; }
            set { m_language = value; }
        }

        /// <summary>A missing or unreadable file gives the defaults.</summary>
        public static Settings Load(Config config)
        {
            try
            {
                using (FileStream file = File.OpenRead(Path.Combine(config.StateDir, "settings.json")))
                    return (Settings)new DataContractJsonSerializer(typeof(Settings)).ReadObject(file);
            }
            catch (Exception) { return new Settings(); }
        }
    }
}

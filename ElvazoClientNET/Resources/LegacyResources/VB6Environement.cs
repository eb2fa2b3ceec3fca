/*
 * Finds the folder of the legacy programs, from the VB6_ENVIRONMENT variable or else the
 * application's base folder, and reads a client configuration NAME.ini from it into a
 * ConfigClient.
 */
using System;
using System.IO;
using ELVAZO.NetworkClient.Model;

namespace ELVAZO.NetworkClient.Resources.LegacyResources
{
    /// <summary>
    /// Die Umgebung der Legacy-Programme: ihr Ordner und ihre Konfigurationen (NAME.ini)
    /// </summary>
    internal static class VB6Environement
    {
        public static string GetEnvironmentPath()
        {
            return Environment.GetEnvironmentVariable("VB6_ENVIRONMENT") ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        public static ConfigClient ReadConfiguration(string name)
        {
            string fileName = Path.Combine(GetEnvironmentPath(), name + ".ini");
            // A missing file yields null, not a configuration with default values.
            if (!File.Exists(fileName))
            {
                return null;
            }

            ConfigClient configClient = new ConfigClient { Name = name };
            foreach (string line in File.ReadAllLines(fileName))
            {
                // Splitting at the first '=' only keeps any later '=' inside the value, e.g. "Port
                // = 8080" gives key "Port" and value 8080. Keys other than ServerAddress and Port
                // are ignored.
                string[] setting = line.Split(new[] { '=' }, 2);
                switch (setting[0].Trim())
                {
                    case "ServerAddress":
                        configClient.ServerAddress = setting[1].Trim();
                        break;
                    case "Port":
                        configClient.Port = int.Parse(setting[1].Trim());
                        break;
                }
            }
            return configClient;
        }
    }
}

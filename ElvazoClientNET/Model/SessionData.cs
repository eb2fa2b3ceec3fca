using System;
using System.Collections.Generic;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// Alle Daten einer Terminalserver-Sitzung
    /// </summary>
    public class SessionData
    {
        #region Anmeldung

        public string LoginLicenseKey { get; set; }
        public string LoginUserId { get; set; }
        public string LoginPassword { get; set; }
        public ConfigClient ConfigClient { get; set; }

        #endregion

        #region Sitzung

        public bool Terminating { get; set; }
        public ScreenMessage Message { get; set; }
        public List<ScreenStructure> Screens { get; } = new List<ScreenStructure>();

        /// <summary>
        /// Die Features, welche der Server bei der Anmeldung gemeldet hat
        /// </summary>
        public List<ServerFeature> ServerFeatures { get; } = new List<ServerFeature>();

        public string Command { get; set; }
        public string Status { get; set; }
        public string DownloadFileName { get; set; }
        public string DownloadRecord { get; set; }
        public string Policy { get; set; }

        #endregion

        public bool IsFeatureSupported(ServerFeature feature)
        {
            return ServerFeatures.Contains(feature);
        }
    }

    /// <summary>
    /// Eine Client-Konfiguration (Server und Darstellung)
    /// </summary>
    public class ConfigClient
    {
        public string Name { get; set; }
        public string ServerAddress { get; set; }
        public int Port { get; set; }
        public ConfigPresentation PresentationConfig { get; set; }
    }

    /// <summary>
    /// Darstellungseinstellungen, Schlüssel und Wert wie vom Server geliefert
    /// </summary>
    public class ConfigPresentation
    {
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Darstellungseinstellungen einer einzelnen Maske
    /// </summary>
    public class ConfigPresentationMask : ConfigPresentation
    {
    }

    /// <summary>
    /// Eine Meldung, die dem Benutzer angezeigt wird
    /// </summary>
    public class ScreenMessage
    {
        public string Title { get; set; }
        public string HeadingLine { get; set; }
        public string Text { get; set; }
        public string Link { get; set; }
        public MessageType MessageType { get; set; }
        public MessageButtons Buttons { get; set; }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Füllt mit Leerzeichen auf oder schneidet ab, so dass genau length Zeichen bleiben
        /// </summary>
        public static string PadExactRight(this string value, int length)
        {
            return value.Length > length ? value.Substring(0, length) : value.PadRight(length);
        }
    }
}

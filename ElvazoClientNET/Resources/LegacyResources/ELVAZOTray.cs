/*
 * Bridges session data to an external tray program that holds remembered login data. Reading goes
 * through DDEHelper. Storing starts ELVAZOTray.exe with the user id, password and configuration
 * name as quoted arguments. Clearing ends the running tray process. HasRememberedLoginData only
 * checks that the DDE query answers and ignores its parameter.
 */
using System;
using System.Linq;
using ELVAZO.NetworkClient.Model;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace ELVAZO.NetworkClient.Resources.LegacyResources
{
    internal static class ELVAZOTray
    {
        #region Public

        public static Boolean HasRememberedLoginData(SessionData sessionData)
        {
            DDELoginInfo login = DDEHelper.GetLoginFromDDE();

            if (login != null)
            {
                return true;
            }

            return false;
        }

        public static Boolean GetRememberedLoginData(SessionData sessionData)
        {
            DDELoginInfo login = DDEHelper.GetLoginFromDDE();

            if (login != null)
            {
                // If no configuration can be read for the remembered name, sessionData stays
                // unchanged and false is returned even though DDE answered.
                ConfigClient configClient = VB6Environement.ReadConfiguration(login.config);

                if (configClient != null)
                {
                    sessionData.ConfigClient = configClient;
                    sessionData.LoginUserId = login.userid;
                    sessionData.LoginPassword = login.password;

                    return true;
                }
            }

            return false;
        }

        public static void RememberLogin(SessionData sessionData)
        {
            // User id and password are trimmed but the configuration name is passed as it is; a
            // null in any of the three throws before the process starts.
            Process.Start(Path.Combine(VB6Environement.GetEnvironmentPath(), "ELVAZOTray.exe"),
                QuoteArgument(sessionData.LoginUserId.Trim()) + " " +
                QuoteArgument(sessionData.LoginPassword.Trim()) + " " +
                QuoteArgument(sessionData.ConfigClient.Name));
        }

        public static void ClearRememberedLogin(SessionData sessionData)
        {
            // Only the first process with that name is ended; if none runs, nothing happens.
            Process process = Process.GetProcessesByName("ELVAZOTray").FirstOrDefault();

            if (process != null)
            {
                //Ohne Hauptfenster wird das Tray-Programm beendet
                if (!process.CloseMainWindow())
                {
                    // Kill is reached only when CloseMainWindow returns false; WaitForExit then
                    // blocks without a timeout.
                    process.Kill();
                }
                process.WaitForExit();
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Setzt ein Argument in Anführungszeichen, damit Leerzeichen, Anführungszeichen und Backslashes erhalten bleiben
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            // Follows the Windows rule that backslashes matter only before a quote: each quote
            // gets its preceding backslashes doubled plus one, and trailing backslashes are
            // doubled so the closing quote stays intact. Example: a"b becomes "a\"b", and c:\dir\
            // becomes "c:\dir\\".
            return "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }

        #endregion
    }
}

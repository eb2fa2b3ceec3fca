/*
 * Connects over a per-user named pipe, through WCF, to a manager process to query and register
 * sessions. Each public method opens a channel with TryConnect, calls one manager operation and
 * closes the channel again. TryConnect pings the manager and returns null when no endpoint
 * listens. The two reading methods treat a missing manager as no session. RegisterInstance instead
 * starts the entry assembly with "/manager", waits for it and connects once more, throwing if that
 * also fails.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceModel;
using ELVAZO.NetworkClient.Model;

namespace ELVAZO.NetworkClient.Resources
{
    public class Client
    {
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Private: Verbindungen und Informationen vom Manager erhalten

        /// <summary>
        /// Die Adresse des Managers des aktuellen Benutzers
        /// </summary>
        internal static string ManagerAddress
        {
            // The pipe name ends in the current user's SID, so each Windows account reaches only
            // the manager started under that same account.
            get { return @"net.pipe://localhost/ElvazoClientNET_Manager_" + WindowsIdentity.GetCurrent().User.Value; }
        }

        private static IManager TryConnect()
        {
            try
            {
                //Die Fabrik wird mit dem Kanal geschlossen
                var imanager = ChannelFactory<IManager>.CreateChannel(
                    new NetNamedPipeBinding(), new EndpointAddress(ManagerAddress));

                // CreateChannel does not connect by itself, so this call is what makes a missing
                // manager fail here, as EndpointNotFoundException, rather than at the first real
                // operation.
                imanager.Ping();

                return imanager;
            }
            catch (EndpointNotFoundException)
            {
                // Only a missing endpoint is mapped to null; any other communication error reaches
                // the caller.
                return null;
            }
        }

        #endregion

        #region Public - Called from legacy Code

        public static SessionInfo[] GetActiveSessions()
        {
            var imanager = TryConnect();

            if (imanager != null)
            {
                logger.Debug("Manager aktiv, aktive Sitzungen sind vorhanden.");

                SessionInfo[] sessions = imanager.GetAllInstances();
                ((ICommunicationObject)imanager).Close();

                return sessions;
            }

            logger.Debug("Kein Manager aktiv, keine aktive Sitzung vorhanden.");

            // An empty array rather than null, so callers can iterate the result without a check.
            return new SessionInfo[] { };
        }

        public static SessionInfo GetInstanceByPid(int pid)
        {
            var imanager = TryConnect();

            if (imanager != null)
            {
                logger.Debug("Manager aktiv, aktive Sitzungen sind vorhanden.");

                SessionInfo sessionInfo = imanager.GetInstanceByPid(pid);
                ((ICommunicationObject)imanager).Close();

                return sessionInfo;
            }

            logger.Debug("Kein Manager aktiv, keine aktive Sitzung vorhanden.");

            // Unlike GetActiveSessions, a missing manager yields null here, so callers must check
            // the result.
            return null;
        }

        public static bool RegisterInstance(SessionInfo sessionInfo)
        {
            var imanager = TryConnect();

            if (imanager == null)
            {
                logger.Debug("Kein Manager aktiv, der Manager wird gestartet...");

                Process p = Process.Start(Assembly.GetEntryAssembly().Location, "/manager");
                // This is the only wait before the second attempt; if the manager has not opened
                // its pipe by then, the retry returns null and the exception below is thrown.
                p.WaitForInputIdle();

                logger.Debug("Der Manager wurde gestartet.");
            }

            // Keeps the first channel if it worked; otherwise tries once more after the start.
            imanager = imanager ?? TryConnect();

            if (imanager == null)
            {
                throw new Exception("Die aktive Session konnte nicht registiert werden.");
            }

            bool registered = imanager.RegisterInstance(sessionInfo);
            ((ICommunicationObject)imanager).Close();

            return registered;
        }

        #endregion
    }
}

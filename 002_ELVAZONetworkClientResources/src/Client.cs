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
            get { return @"net.pipe://localhost/ElvazoClientNET_Manager_" + WindowsIdentity.GetCurrent().User.Value; }
        }

        private static IManager TryConnect()
        {
            try
            {
                var factory = new ChannelFactory<IManager>(
                    new NetNamedPipeBinding(), new EndpointAddress(ManagerAddress));
                var imanager = factory.CreateChannel();

                imanager.Ping();

                return imanager;
            }
            catch (EndpointNotFoundException)
            {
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

                return imanager.GetAllInstances();
            }

            logger.Debug("Kein Manager aktiv, keine aktive Sitzung vorhanden.");

            return new SessionInfo[] { };
        }

        public static SessionInfo GetInstanceByPid(int pid)
        {
            var imanager = TryConnect();

            if (imanager != null)
            {
                logger.Debug("Manager aktiv, aktive Sitzungen sind vorhanden.");

                return imanager.GetInstanceByPid(pid);
            }

            logger.Debug("Kein Manager aktiv, keine aktive Sitzung vorhanden.");

            return null;
        }

        public static bool RegisterInstance(SessionInfo sessionInfo)
        {
            var imanager = TryConnect();

            if (imanager == null)
            {
                logger.Debug("Kein Manager aktiv, der Manager wird gestartet...");

                Process p = Process.Start(Assembly.GetEntryAssembly().Location, "/manager");
                p.WaitForInputIdle();

                logger.Debug("Der Manager wurde gestartet.");
            }

            imanager = TryConnect();

            if (imanager == null)
            {
                throw new Exception("Die aktive Session konnte nicht registiert werden.");
            }

            return imanager.RegisterInstance(sessionInfo);
        }

        #endregion
    }
}

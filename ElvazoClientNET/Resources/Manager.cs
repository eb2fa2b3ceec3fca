/*
 * Keeps an in-memory list of registered sessions and answers queries with only those whose process
 * is still running. Entries of ended processes drop out of results but are never removed from the
 * list. Registration and queries lock the same list, and a PID can be registered only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;

namespace ELVAZO.NetworkClient.Resources
{
    /// <summary>
    /// Der Sitzungsmanager: merkt sich die registrierten Sitzungen, solange ihr Prozess läuft
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Manager : IManager
    {
        private readonly List<SessionInfo> sessions = new List<SessionInfo>();

        #region IManager

        public void Ping()
        {
        }

        public SessionInfo[] GetAllInstances()
        {
            lock (sessions)
            {
                // Filtering happens on each call instead of pruning, so the list keeps every
                // registration ever made.
                return sessions.Where(s => IsRunning(s.Pid)).ToArray();
            }
        }

        public SessionInfo GetInstanceByPid(int pid)
        {
            return GetAllInstances().FirstOrDefault(s => s.Pid == pid);
        }

        public bool RegisterInstance(SessionInfo sessionInfo)
        {
            lock (sessions)
            {
                // The check covers all entries, ended processes included, so a PID that belonged
                // to an ended process is still refused.
                if (sessions.Any(s => s.Pid == sessionInfo.Pid))
                {
                    return false;
                }
                sessions.Add(sessionInfo);
                return true;
            }
        }

        #endregion

        private static bool IsRunning(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}

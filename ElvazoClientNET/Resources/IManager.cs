/*
 * Declares a WCF service contract for listing, finding and registering running sessions, and the
 * SessionInfo data contract that its operations send and return.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace ELVAZO.NetworkClient.Resources
{
    /// <summary>
    /// Der Sitzungsmanager, der die laufenden Sitzungen eines Benutzers kennt
    /// </summary>
    [ServiceContract]
    public interface IManager
    {
        [OperationContract]
        void Ping();

        [OperationContract]
        SessionInfo[] GetAllInstances();

        [OperationContract]
        SessionInfo GetInstanceByPid(int pid);

        [OperationContract]
        bool RegisterInstance(SessionInfo sessionInfo);
    }

    /// <summary>
    /// Eine laufende Sitzung
    /// </summary>
    [DataContract]
    public class SessionInfo
    {
        /// <summary>
        /// Each property needs its DataMember attribute, or the data contract serializer leaves it
        /// out of the message.
        /// </summary>
        [DataMember]
        public int Pid { get; set; }

        [DataMember]
        public string UserId { get; set; }

        [DataMember]
        public string ConfigName { get; set; }
    }
}

// Stand-in für System.ServiceModel (WCF): Monos NetNamedPipeBinding kann keinen Client-Kanal öffnen.
// Nur die Teile, die Client.cs und der Sitzungsmanager aufrufen. Jeder Aufruf geht über eine
// System.IO.Pipes-Named-Pipe, benannt nach dem Pfad der Adresse, als DataContract-Nachricht.
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Threading;

namespace System.ServiceModel
{
    #region Attribute und Bindung

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ServiceContractAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        /// <summary>
        /// Nothing in this stub reads this mode, and ServiceHost always serves the one instance it
        /// was given. WCF, by contrast, requires Single for a host built from an instance.
        /// </summary>
        public InstanceContextMode InstanceContextMode { get; set; }
    }

    public enum InstanceContextMode
    {
        PerSession,
        PerCall,
        Single
    }

    /// <summary>
    /// Holds no settings here, whereas the WCF binding carries security, timeouts and message size
    /// limits.
    /// </summary>
    public class NetNamedPipeBinding
    {
    }

    public class EndpointAddress
    {
        public EndpointAddress(string uri)
        {
            this.Uri = new Uri(uri);
        }

        public Uri Uri { get; private set; }

        internal string PipeName
        {
            get { return Uri.AbsolutePath.TrimStart('/'); }
        }
    }

    [Serializable]
    public class EndpointNotFoundException : Exception
    {
        public EndpointNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    #endregion

    #region Client

    public static class ChannelFactory<T>
    {
        public static T CreateChannel(NetNamedPipeBinding binding, EndpointAddress address)
        {
            return (T)new PipeChannel(typeof(T), address.PipeName).GetTransparentProxy();
        }
    }

    public interface ICommunicationObject
    {
        void Close();
    }

    /// <summary>
    /// Sendet jeden Aufruf der Schnittstelle über eine eigene Verbindung an den Host;
    /// als ICommunicationObject geschlossen hält er keine Verbindung, die zu schliessen wäre
    /// </summary>
    class PipeChannel : RealProxy, IRemotingTypeInfo
    {
        private readonly string pipeName;
        private readonly DataContractSerializer serializer;

        public PipeChannel(Type contract, string pipeName)
            : base(contract)
        {
            this.pipeName = pipeName;
            this.serializer = PipeMessage.CreateSerializer(contract);
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType == typeof(ICommunicationObject) || fromType.IsAssignableFrom(GetProxiedType());
        }

        public override IMessage Invoke(IMessage message)
        {
            IMethodCallMessage call = (IMethodCallMessage)message;
            if (call.MethodBase.DeclaringType == typeof(ICommunicationObject))
            {
                // Close returns without doing anything here, while WCF closes the channel so that
                // later calls on it fail.
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
            object[] reply;
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                try
                {
                    pipe.Connect(5000);
                }
                catch (TimeoutException ex)
                {
                    return new ReturnMessage(new EndpointNotFoundException("Kein Dienst unter " + pipeName, ex), call);
                }
                PipeMessage.Write(pipe, serializer, new object[] { call.MethodName }.Concat(call.Args).ToArray());
                reply = PipeMessage.Read(pipe, serializer);
            }
            if ((bool)reply[0])
            {
                return new ReturnMessage(reply[1], null, 0, call.LogicalCallContext, call);
            }
            // Service errors arrive as a plain Exception with the original message. WCF instead
            // throws a FaultException that hides the details unless the service includes them.
            return new ReturnMessage(new Exception((string)reply[1]), call);
        }
    }

    #endregion

    #region Host

    /// <summary>
    /// Beantwortet die Aufrufe mit einer einzigen Instanz des Dienstes
    /// </summary>
    public class ServiceHost
    {
        private readonly object singletonInstance;
        private Type contract;
        private string pipeName;
        private DataContractSerializer serializer;
        private NamedPipeServerStream waitingPipe;
        private volatile bool closed;

        public ServiceHost(object singletonInstance)
        {
            this.singletonInstance = singletonInstance;
        }

        public void AddServiceEndpoint(Type contract, NetNamedPipeBinding binding, string address)
        {
            this.contract = contract;
            this.pipeName = new EndpointAddress(address).PipeName;
            this.serializer = PipeMessage.CreateSerializer(contract);
        }

        public void Open()
        {
            waitingPipe = CreatePipe();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Close()
        {
            closed = true;
            waitingPipe.Dispose();
        }

        private NamedPipeServerStream CreatePipe()
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        private void Listen()
        {
            while (!closed)
            {
                NamedPipeServerStream pipe = waitingPipe;
                try
                {
                    pipe.WaitForConnection();
                }
                catch (Exception) when (closed)
                {
                    return;
                }
                waitingPipe = CreatePipe();
                // Each call runs on its own pool thread, so calls into the one instance can
                // overlap. By default, WCF lets only one call at a time into a service instance.
                ThreadPool.QueueUserWorkItem(_ => Answer(pipe));
            }
        }

        private void Answer(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                object[] request = PipeMessage.Read(pipe, serializer);
                object[] reply;
                try
                {
                    MethodInfo method = contract.GetMethod((string)request[0]);
                    reply = new[] { true, method.Invoke(singletonInstance, request.Skip(1).ToArray()) };
                }
                catch (TargetInvocationException ex)
                {
                    reply = new object[] { false, ex.InnerException.Message };
                }
                PipeMessage.Write(pipe, serializer, reply);
            }
        }
    }

    #endregion

    /// <summary>
    /// Eine Nachricht: ihre Länge, dann das Objekt-Array als DataContract-XML
    /// </summary>
    static class PipeMessage
    {
        public static DataContractSerializer CreateSerializer(Type contract)
        {
            IEnumerable<Type> types = contract.GetMethods()
                .SelectMany(m => m.GetParameters().Select(p => p.ParameterType).Concat(new[] { m.ReturnType }))
                .Where(t => t != typeof(void));
            return new DataContractSerializer(typeof(object[]), types.Distinct());
        }

        public static void Write(Stream stream, DataContractSerializer serializer, object[] message)
        {
            MemoryStream buffer = new MemoryStream();
            serializer.WriteObject(buffer, message);
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((int)buffer.Length);
            writer.Write(buffer.ToArray());
            writer.Flush();
        }

        public static object[] Read(Stream stream, DataContractSerializer serializer)
        {
            BinaryReader reader = new BinaryReader(stream);
            byte[] bytes = reader.ReadBytes(reader.ReadInt32());
            return (object[])serializer.ReadObject(new MemoryStream(bytes));
        }
    }
}

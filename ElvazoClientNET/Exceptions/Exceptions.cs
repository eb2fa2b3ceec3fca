using System;

namespace ELVAZO.NetworkClient.Exceptions
{
    /// <summary>
    /// Die Anmeldung am Server ist fehlgeschlagen
    /// </summary>
    public class LoginFailedException : Exception
    {
        public LoginFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Der Server hat etwas gesendet, das der Client nicht verarbeiten kann
    /// </summary>
    public class RemoteProcessException : Exception
    {
        public RemoteProcessException(string message)
            : base(message)
        {
        }
    }
}

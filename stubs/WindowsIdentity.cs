// Stand-in für System.Security.Principal.WindowsIdentity: unter Mono wirft WindowsIdentity.User
// NotImplementedException. Die SID des Benutzers wird aus der Unix-uid gebildet (S-1-22-1-uid).
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    public class WindowsIdentity
    {
        [DllImport("libc")]
        private static extern uint getuid();

        public SecurityIdentifier User { get; private set; }

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity { User = new SecurityIdentifier("S-1-22-1-" + getuid()) };
        }
    }
}

/*
 * Checks that calls through Client reach a manager started as a separate process. Also checks that
 * Manager refuses a repeated PID and leaves out sessions of processes that have ended.
 */
using System.Diagnostics;
using System.Linq;
using ELVAZO.NetworkClient.Resources;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class ClientTests
    {
        private static readonly int pid = Process.GetCurrentProcess().Id;

        [Fact]
        public void CallsReachTheManagerProcess()
        {
            // No manager process has been started yet at this point, and the assertion expects no
            // sessions then.
            Assert.Empty(Client.GetActiveSessions());

            // Der Manager endet von selbst, sobald dieser Testprozess nicht mehr läuft
            Process.Start("mono", "\"" + typeof(Client).Assembly.Location + "\" /manager");
            Assert.True(Client.RegisterInstance(new SessionInfo { Pid = pid, UserId = "anna", ConfigName = "local" }));

            Assert.Equal("anna", Client.GetActiveSessions().Single().UserId);
            Assert.Equal("local", Client.GetInstanceByPid(pid).ConfigName);
        }

        [Fact]
        public void ManagerRefusesAPidTwiceAndLeavesOutEndedProcesses()
        {
            // The "true" command exits at once, so after WaitForExit its id stands for an ended
            // process whose session must not be listed.
            Process ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            ended.WaitForExit();
            Manager manager = new Manager();

            Assert.True(manager.RegisterInstance(new SessionInfo { Pid = pid }));
            Assert.False(manager.RegisterInstance(new SessionInfo { Pid = pid }));
            Assert.True(manager.RegisterInstance(new SessionInfo { Pid = ended.Id }));
            // Only the test's own pid remains, because the duplicate was refused and the ended
            // process is filtered out.
            Assert.Equal(new[] { pid }, manager.GetAllInstances().Select(s => s.Pid));
            Assert.Null(manager.GetInstanceByPid(ended.Id));
        }
    }
}

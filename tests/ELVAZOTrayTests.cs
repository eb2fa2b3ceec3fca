/*
 * Checks the remembered-login round trip of ELVAZOTray: store, detect, read back and clear, with
 * VB6_ENVIRONMENT pointing at stubs/env.
 */
using System;
using System.IO;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources.LegacyResources;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class ELVAZOTrayTests
    {
        [Fact]
        public void RememberedLoginIsReadUntilTheTrayIsClosed()
        {
            // Path four directory levels above the build output.
            Environment.SetEnvironmentVariable("VB6_ENVIRONMENT", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/env"));
            ELVAZOTray.RememberLogin(new SessionData { LoginUserId = "anna ", LoginPassword = "geh eim", ConfigClient = new ConfigClient { Name = "local" } });
            SessionData sessionData = new SessionData();

            Assert.True(ELVAZOTray.HasRememberedLoginData(sessionData));
            Assert.True(ELVAZOTray.GetRememberedLoginData(sessionData));
            // The trailing space of the user id is gone on read, while the password keeps its
            // inner space.
            Assert.Equal("anna", sessionData.LoginUserId);
            Assert.Equal("geh eim", sessionData.LoginPassword);
            // Port 4711 was not in the stored data, so reading fills ConfigClient from the
            // environment the test points at.
            Assert.Equal(4711, sessionData.ConfigClient.Port);

            ELVAZOTray.ClearRememberedLogin(sessionData);
            Assert.False(ELVAZOTray.HasRememberedLoginData(sessionData));
        }
    }
}

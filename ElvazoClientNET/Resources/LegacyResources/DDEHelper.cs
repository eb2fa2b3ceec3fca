/*
 * Reads remembered login values from a DDE server with topic "LoginData", requesting the items
 * userid, password and config in that order, each with a 100 millisecond timeout. Null characters
 * are removed from both ends of each answer. Any DdeException, including a failed connect when no
 * server runs, yields null instead of a partly filled result.
 */
using System;
using NDde;
using NDde.Client;

namespace ELVAZO.NetworkClient.Resources.LegacyResources
{
    internal static class DDEHelper
    {
        public static DDELoginInfo GetLoginFromDDE()
        {
            using (DdeClient client = new DdeClient("ELVAZO-iS System Tray Login Controller", "LoginData"))
            {
                try
                {
                    client.Connect();

                    DDELoginInfo ddeLoginInfo = new DDELoginInfo();

                    ddeLoginInfo.userid = client.Request("userid", 100).Trim('\0');
                    ddeLoginInfo.password = client.Request("password", 100).Trim('\0');
                    ddeLoginInfo.config = client.Request("config", 100).Trim('\0');

                    client.Disconnect();

                    return ddeLoginInfo;
                }
                catch (DdeException)
                {
                    return null;
                }
            }
        }
    }

    internal class DDELoginInfo
    {
        public string userid { get; set; }
        public string password { get; set; }
        public string config { get; set; }
    }
}

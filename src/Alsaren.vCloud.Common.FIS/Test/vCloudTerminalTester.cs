/*
 * Tests a terminal account against the old TCP server by opening a keep-alive ClientLeaf to
 * "host:port" and sending an authentication request with the terminal account login type. Only
 * Successful and the two credential errors map to their own results. Every other outcome,
 * including no reply, another status or an exception, ends as CanNotConnect.
 */
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Login;
using System;

namespace Alsaren.vCloud.Common.FIS.Test
{
    public class vCloudTerminalTester
    {
        public static DeviceTestResult Test(string host, int port, string account, string password)
        {
            ClientLeaf leaf = null;

            try
            {
                string address = string.Format("{0}:{1}", host, port);

                leaf = new ClientLeaf(new LeafIdContext(),
                    LeafMode.KeepAlive, new TcpCreator(address));

                if (!leaf.Online)
                {
                    leaf.Close();
                    // Clearing leaf after closing it keeps the finally block from closing it a
                    // second time.
                    leaf = null;
                    return DeviceTestResult.CanNotConnect;
                }

                var loginRequest = new AuthenticateAccountRequest
                {
                    Name = account,
                    Password = password,
                    Type = LoginType.TerminalAccount
                };

                // 5000 is the limit passed to Send; a null converted result falls through to
                // CanNotConnect.
                var result = ClientLeafExtension.Send(leaf, loginRequest, 5000);

                var vResult = AuthenticateAccountResult.Convert(result);
                if (vResult != null)
                {
                    switch (vResult.Status)
                    {
                        case AuthenticateStatus.Successful:
                            return DeviceTestResult.Success;
                        case AuthenticateStatus.PasswordError:
                        case AuthenticateStatus.AccountError:
                            return DeviceTestResult.ErrorAccountOrPassword;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Terminal connection test error:{ex}");
            }
            finally
            {
                // Runs on every return path, so any leaf still held is closed.
                leaf?.Close();
            }

            return DeviceTestResult.CanNotConnect;
        }
    }
}

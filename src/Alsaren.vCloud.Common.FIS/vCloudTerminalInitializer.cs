/*
 * Calls the static Initialize methods of the terminal-tag, system and client-tag initializers, in
 * that order. The test flag only makes the client-tag initializer run a second time.
 */
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Initializers;

namespace Alsaren.vCloud.Common.FIS
{
    public class vCloudTerminalInitializer
    {
        #region public method

        public static void Initialize(bool test = false)
        {
            // 1 初始化tags
            TerminalTagsInitializer.Initialize();
            SystemInitializer.Initialize();

            ClientTagsInitializer.Initialize();

            if (test)
            {
                ClientTagsInitializer.Initialize();
            }
        }

        #endregion public method
    }
}

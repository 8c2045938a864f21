/*
 * Plain data holders for a client registration. ConnectionInfo gathers the server URL, account,
 * device identity, platform, enabled features and screen size. AccountInfo carries the login name,
 * the password and whether the user is user-defined. Neither type validates its values or gives
 * them defaults.
 */
using System;
using System.Collections.Generic;
using WingInterfaceLibrary.Enum;

namespace Alsaren.vCloud.Common.FIS
{
    public class ConnectionInfo
    {
        public string ServerUrl { get; set; }

        public AccountInfo Account { get; set; }

        public string Organization { get; set; }

        public string DeviceMode { get; set; }

        public string SerialNumber { get; set; }

        public string USCPU { get; set; }

        public string USOS { get; set; }

        public string SoftwareVersion { get; set; }

        /// <summary>
        /// Left null when unset, so readers cannot assume an empty sequence.
        /// </summary>
        public IEnumerable<TerminalFeatureType> EnabledFeatures { get; set; }

        public LoginSource LoginSource { get; set; }

        public Platform Platform { get; set; }

        public string DeviceType { get; set; }

        public string FISFolder { get; set; }
        /// <summary>
        /// Screen dimensions are plain ints and read as 0 when never assigned.
        /// </summary>
        public int USScreenWidth { get; set; }
        public int USScreenHeight { get; set; }

        public bool IsOnlyUsedToRegister { get; set; }

        public string LanguageName { get; set; }

        public Version FISIMPLVersion { get; set; }
    }

    /// <summary>
    /// US客户端向VC平台注册时需要传递账户信息
    /// </summary>
    public class AccountInfo
    {
        /// <summary>
        /// 登录用户名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 登录密码
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// 是否是自定义用户
        /// </summary>
        public bool IsUserDefined { get; set; }
    }
}

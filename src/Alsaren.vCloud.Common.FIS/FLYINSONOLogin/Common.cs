namespace Alsaren.vCloud.Common.FIS.FLYINSONOLogin
{
    /// <summary>
    /// Unknown is the zero value. The values do not line up with TerminalStatus: Offline is 1 here
    /// but 0 there, so convert by name, not by integer cast.
    /// </summary>
    public enum FLYINSONOUserLoginStatus
    {
        Unknown,
        /// <summary>
        /// offline
        /// </summary>
        Offline,
        /// <summary>
        /// online but don't logon
        /// </summary>
        Online,
        /// <summary>
        /// login successfully
        /// </summary>
        Logon,
        /// <summary>
        /// login failed - another one with the same account and password has already login to fis.
        /// </summary>
        DuplicateLogin,
        /// <summary>
        /// lose connection with fis, for example: network is unavailiable or ....
        /// </summary>
        ReLogin,
        /// <summary>
        /// login failed - the account has already been login in another fis
        /// </summary>
        Replaced,
        /// <summary>
        /// login failed - others
        /// </summary>
        LoginFailed,
        /// <summary>
        /// login failed - wrong account
        /// </summary>
        WrongAccount,
        /// <summary>
        /// login failed - wrong password
        /// </summary>
        WrongPassword,
        /// <summary>
        /// log off
        /// </summary>
        Logoff,
        /// <summary>
        /// 不是医生
        /// </summary>
        IsNotDoctor,
        /// <summary>
        /// 没有权限
        /// </summary>
        HasNoPermission,
    }
}

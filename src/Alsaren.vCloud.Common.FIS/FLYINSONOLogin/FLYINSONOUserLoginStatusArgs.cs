/*
 * Immutable event data for a change in a FLYINSONO user's login status: the account id and name,
 * the new status, and whether the login was by scan, all fixed at construction.
 */
using System;

namespace Alsaren.vCloud.Common.FIS.FLYINSONOLogin
{
    /// <summary>
    /// FLYINSONO 用户登录状态变化参数
    /// </summary>
    public class FLYINSONOUserLoginStatusArgs : EventArgs
    {
        public string AccountId { get; }

        public string AccountName { get; }

        public FLYINSONOUserLoginStatus Status { get; }

        public bool IsScanLogin { get; }

        public FLYINSONOUserLoginStatusArgs(string accountId, string accountName, FLYINSONOUserLoginStatus status, bool isScanLogin)
        {
            AccountId = accountId;
            AccountName = accountName;
            Status = status;
            IsScanLogin = isScanLogin;
        }
    }
}

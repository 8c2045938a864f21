/*
 * Pairs a user id with a user name, both set in the constructor and still settable afterwards.
 */
namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    public class MasterInfo
    {
        public string UserId { get; set; }

        public string UserName { get; set; }

        public MasterInfo(string userId, string userName)
        {
            UserId = userId;
            UserName = userName;
        }
    }
}

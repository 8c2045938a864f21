/*
 * Immutable id and name of a permission feature, taken from the application id and name passed to
 * the constructor.
 */
namespace Alsaren.vCloud.Common.FIS.FLYINSONOLogin
{
    /// <summary>
    /// 账号被分配的权限功能
    /// </summary>
    internal class PermissionFeature
    {
        public string Id { get; }

        public string Name { get; }

        public PermissionFeature(string applicationId, string applicationName)
        {
            Id = applicationId;
            Name = applicationName;
        }
    }
}

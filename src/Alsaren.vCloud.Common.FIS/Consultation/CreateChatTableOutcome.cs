/*
 * Immutable result of creating a chat table. The constructor sets the ID, name, group flag and
 * status, and the private setters keep them from changing afterwards.
 */
namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// Internal, so only code in this assembly creates or reads these outcomes.
    /// </summary>
    internal class CreateChatTableOutcome
    {

        /// <summary>
        /// 房间ID
        /// </summary>
        public string TableId { get; private set; }

        /// <summary>
        /// 房间名称
        /// </summary>
        public string TableName { get; private set; }

        /// <summary>
        /// 是否是群聊
        /// </summary>
        public bool IsGroup { get; private set; }
        /// <summary>
        /// 创建桌子状态
        /// </summary>
        public CreateChatTableStatus Status { get; private set; }

        public CreateChatTableOutcome(string tableId, string tableName, bool isGroup, CreateChatTableStatus status)
        {
            TableId = tableId;
            TableName = tableName;
            IsGroup = isGroup;
            Status = status;
        }
    }
}

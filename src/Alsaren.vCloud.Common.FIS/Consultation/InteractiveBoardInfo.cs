/*
 * Carries one interactive board message. The two subscriber IDs and the recipient ID are fixed at
 * construction, while the JSON payload can be replaced later.
 */
using Alsaren.IUS.Common;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    public class InteractiveBoardInfo
    {
        /// <summary>
        /// 操作板订阅者id
        /// </summary>
        public string SubscriberId { get;  }
        /// <summary>
        /// 聊天订阅者id
        /// </summary>
        public string ChatSubscriberId { get;  }
        /// <summary>
        /// data序列化的json字符串
        /// </summary>
        public string JsonData { get; set; }


        /// <summary>
        /// 接收者ID
        /// </summary>
        public string RecipientId { get; }

        /// <summary>
        /// The parameters put recipientId before chatSubscriberId, which differs from the property
        /// order, so arguments passed by position must follow this order.
        /// </summary>
        public InteractiveBoardInfo(string subscriberId, string recipientId,string chatSubscriberId, string jsonData)
        {
            SubscriberId = subscriberId;
            ChatSubscriberId = chatSubscriberId;
            RecipientId = recipientId;
            JsonData = jsonData;
        }
    }
}

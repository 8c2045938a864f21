/*
 * Envelope for a received notification: its type, plus Params holding the typed notification
 * object or the raw JSON text.
 */
using Newtonsoft.Json;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Notifications;

namespace Alsaren.vCloud.Common.FIS.Notification
{
    class NotificationArgs
    {
        public NotificationEnum.NotificationTypeEnum NotificationType { get; set; }

        public object Params { get; set; }
    }
}

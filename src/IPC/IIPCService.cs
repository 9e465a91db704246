/*
 * Defines the WCF data and service contracts shared between processes. It has three enums
 * serialized as data contracts and two service contracts, one for main-window requests and one for
 * notifications. All five share one XML namespace, so both ends must declare the same namespace to
 * match messages. Initialize appears in both service contracts with the same request and result
 * types.
 */
using TorroNix.IPC;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace TorroNix.IPC
{
    [DataContract(Namespace = "http://schemas.melnotec.example/TelneTec/")]
    public enum ActionType
    {
        [EnumMember] File,
        [EnumMember] MultiFile
    }

    [DataContract(Namespace = "http://schemas.melnotec.example/TelneTec/")]
    public enum OpenType
    {
        [EnumMember] Goto,
        [EnumMember] Open,
        [EnumMember] Edit,
        [EnumMember] Default
    }

    [DataContract(Namespace = "http://schemas.melnotec.example/TelneTec/")]
    public enum RequestResultType
    {
        /// <summary>
        /// Ok is pinned to 0, so a default RequestResultType value reads as success. The following
        /// members take 1, 2, 3 and so on in declaration order, so inserting one in the middle
        /// shifts every later number.
        /// </summary>
        [EnumMember] Ok = 0,
        [EnumMember] Failed,
        [EnumMember] InvalidAPIVersion,
        [EnumMember] UserCancel,
        [EnumMember] InstanceNotReady,
        [EnumMember] InvalidConnection,
        [EnumMember] InvalidAction,
        [EnumMember] InvalidRequest,
        [EnumMember] NotSupported
    }

    [ServiceContract(Namespace = "http://schemas.melnotec.example/TelneTec/")]
    public interface IIPCMainService
    {
        [OperationContract]
        InitializeResult Initialize(InitializeRequest req);

        /// <summary>
        /// One-way: the caller waits for no reply and gets no result or fault back. This is why
        /// BringWindowToFront, GotoLink and DocumentClosed cannot report failure.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void BringWindowToFront();

        [OperationContract(IsOneWay = true)]
        void GotoLink(GotoLinkRequest req);

        [OperationContract]
        SaveFileAsResult SaveFileAs(SaveFileAsRequest req);

        [OperationContract(IsOneWay = true)]
        void DocumentClosed(DocumentClosedRequest req);

        [OperationContract]
        PerformFileActionResult PerformFileAction(PerformFileActionRequest req);

        [OperationContract]
        LookupPhoneNumberResult LookupPhoneNumber(LookupPhoneNumberRequest req);
    }

    /// <summary>
    /// The notification contract exposes Initialize, PushNotifications, WakeUp and Close, and all
    /// four return a result object.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.melnotec.example/TelneTec/")]
    public interface IIPCNotificationService
    {
        [OperationContract]
        InitializeResult Initialize(InitializeRequest req);

        [OperationContract]
        PushNotificationsResult PushNotifications(PushNotificationsRequest req);

        [OperationContract]
        WakeUpResult WakeUp(WakeUpRequest req);

        [OperationContract]
        CloseResult Close(CloseRequest req);
    }
}

using System.ServiceModel;

namespace MelnoTec.SME
{
    /// <summary>
    /// Uses the same contract namespace and Initialize messages as the IPC services in
    /// TorroNix.IPC.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.melnotec.example/TelneTec/")]
    public interface IIPCAppAccess
    {
        [OperationContract]
        TorroNix.IPC.InitializeResult Initialize(TorroNix.IPC.InitializeRequest req);

        [OperationContract]
        TorroNix.IPC.CreateImpersonalisationTokenResult CreateImpersonalisationToken(TorroNix.IPC.CreateImpersonalisationTokenRequest req);

        /// <summary>
        /// KeepAlive and Exit are one-way, so the caller gets no confirmation that they arrived.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void KeepAlive();

        [OperationContract(IsOneWay = true)]
        void Exit();
    }
}

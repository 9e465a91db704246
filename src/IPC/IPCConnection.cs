/*
 * Client side of the named-pipe link to another process's DMS master service, identified by
 * process id. MainService lazily builds one ChannelFactory and one proxy, and replaces the proxy
 * whenever it is no longer Created or Opened. Each command builds a request with CreateRequest,
 * sends it through MainService and, where a result comes back, passes it to HandleResult.
 * Initialize runs the version handshake, and Dispose closes the proxy before its factory.
 */
using System;
using System.ServiceModel;
using General = MelnoTec.Common;
using Connection = MelnoTec.DMS.Connection;

namespace TorroNix.IPC
{
  sealed class IPCConnection : IDisposable
  {
    private IIPCMainService m_mainService;
    private ChannelFactory<IIPCMainService> m_mainService_channel;
    private string m_address;

    public IPCConnection(int processId)
    {
      // The pipe base address embeds the server's process id; MainService appends /DMS to it for
      // the endpoint.
      m_address = "net.pipe://localhost/networking/DMSMasterService" + processId.ToString() + "/service";
    }

    #region Initialize

    /// <summary>
    /// The client offers exactly version 2; IPCInterface.Initialize, which accepts 1 to 2, answers
    /// with APIVersion min(2, 2) = 2.
    /// </summary>
    const uint MinSupportedAPIVersion = 2;
    const uint MaxSupportedAPIVersion = 2;

    /// <summary>
    /// This is the initial version handshake.
    /// </summary>
    public bool Initialize()
    {
      try
      {
        InitializeRequest req = new InitializeRequest();
        req.MinAPIVersion = MinSupportedAPIVersion;
        req.MaxAPIVersion = MaxSupportedAPIVersion;

        // Only an Ok reply counts as success. InvalidAPIVersion, any other reply, or any exception
        // (which is logged) gives false.
        return MainService.Initialize(req).Type == RequestResultType.Ok;
      }
      catch (Exception ex)
      {
        General.Logging.WriteException(ex);
      }

      return false;
    }

    #endregion

    #region IPC Commands

    public IIPCMainService MainService
    {
      get
      {
        // A faulted or closed proxy is dropped first so that a fresh one is created below; the
        // factory itself is kept and reused.
        CheckCommunicationObject<IIPCMainService>(ref m_mainService);

        if (m_mainService == null)
        {
          if (m_mainService_channel == null)
          {
            var address = new EndpointAddress(m_address + "/DMS");
            var channel = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            MelnoTec.DMS.IPCGlobals.SetupBindingLimits(channel, false);
            
            m_mainService_channel = new ChannelFactory<IIPCMainService>(channel, address);
            SetupChannel(m_mainService_channel);
          }

          m_mainService = m_mainService_channel.CreateChannel();
        }

        return m_mainService;
      }
    }

    #region GotoLink

    public void GotoLink(string link, OpenType type = OpenType.Goto)
    {
      var msg = CreateRequest<GotoLinkRequest>();
      msg.Action = type;
      msg.Uri = link;

      MainService.GotoLink(msg);
    }

    #endregion

    #region SaveFileAs

    public string SaveFileAs(string sourceFile, string fileName, bool doCheckout, out string checkoutFile)
    {
      checkoutFile = null;

      SaveFileAsRequest req = CreateRequest<SaveFileAsRequest>();
      req.SourceFile = sourceFile;
      req.FileName = fileName;
      req.CreateCheckout = doCheckout;
      
      SaveFileAsResult res = MainService.SaveFileAs(req);
      // On UserCancel this returns null and leaves checkoutFile null; any other failure throws
      // IPCException from HandleResult.
      if (!HandleResult(res))
        return null;

      checkoutFile = res.CheckoutPath;
      return res.FileLink;
    }

    #endregion

    #region LookupPhoneNumber

    public PhoneServerLookupResult[] LookupPhoneNumber(string phoneNumber, string[] connectionUris)
    {
      LookupPhoneNumberRequest req = CreateRequest<LookupPhoneNumberRequest>();
      req.PhoneNumber = phoneNumber;
      req.ConnectionUris = connectionUris;

      LookupPhoneNumberResult res = MainService.LookupPhoneNumber(req);
      // Returns null on cancel; any other non-Ok result throws IPCException.
      if (!HandleResult(res))
        return null;

      return res.Results;
    }

    #endregion

    #region BringWindowToFront

    public void BringWindowToFront()
    {
      // Failures are swallowed, so the caller never learns whether the window came forward.
      try
      {
        MainService.BringWindowToFront();
      }
      catch
      {
      }
    }

    #endregion

    #region DocumentClosed

    public void DocumentClosed(string file)
    {
      try
      {
        // StopAfterUpdate stays null, which IPCInterface.DocumentClosed reads as false.
        DocumentClosedRequest req = CreateRequest<DocumentClosedRequest>();
        req.FilePath = file;
        MainService.DocumentClosed(req);
      }
      catch
      {
      }
    }

    #endregion


    #endregion

    #region Helper Methods

    /// <summary>
    /// Ok gives true and UserCancel gives false. Every other result type throws an IPCException
    /// that carries the result's type, code and message.
    /// </summary>
    public bool HandleResult(RequestResult res)
    {
      if (res.Type == RequestResultType.Ok)
        return true;

      if (res.Type == RequestResultType.UserCancel)
      {
        return false;
      }

      throw new IPCException(res);
    }

    public T CreateRequest<T>() where T : Request, new()
    {
      return new T();
    }

    #endregion

    #region Connection Handling

    private void CheckCommunicationObject<T>(ref T obj) where T : class
    {
      var cobj = obj as ICommunicationObject;

      if (cobj == null)
        return;

      var state = cobj.State;

      // Re-reads the state up to 100 times while the proxy is still Opening, giving it a short
      // chance to settle before it is judged.
      for (int i = 0; state == CommunicationState.Opening && i < 100; ++i)
        state = cobj.State;

      if (state == CommunicationState.Opened || state == CommunicationState.Created)
        return;

      // Any other state, such as Faulted or Closed, discards the proxy. Abort is used because
      // Close throws on a faulted channel, and errors from Abort are ignored.
      obj = null;

      try { cobj.Abort(); }
      catch { }
    }

    private void SetupChannel(ChannelFactory channel)
    {
      // Raises MaxItemsInObjectGraph to Int32.MaxValue for every operation so that large replies
      // are not rejected by the serializer.
      foreach (System.ServiceModel.Description.OperationDescription od in channel.Endpoint.Contract.Operations)
      {
        var dop = od.Behaviors.Find<System.ServiceModel.Description.DataContractSerializerOperationBehavior>()
          as System.ServiceModel.Description.DataContractSerializerOperationBehavior;

        if (dop != null)
        {
          dop.MaxItemsInObjectGraph = Int32.MaxValue;
        }
      }
    }

    private void CloseChannel<T>(ref T obj) where T : class
    {
      var cobj = obj as ICommunicationObject;
      if (cobj == null)
        return;

      if (cobj.State != CommunicationState.Closed || cobj.State != CommunicationState.Closing)
      {
        try { cobj.Close(); }
        catch {}
      }

      obj = null;
    }

    private void CloseConnection<T>(ref T obj) where T : class
    {
      var cobj = obj as ICommunicationObject;
      if (cobj == null)
        return;

      // A proxy that is already closing or closed is left as it is, and the field is not cleared.
      if (cobj.State == CommunicationState.Closing || cobj.State == CommunicationState.Closed)
        return;

      try
      {
        cobj.Close();
      }
      catch
      {
      }

      obj = null;
    }
    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      // The proxy is closed first, then its factory, since closing a factory also closes the
      // channels it created.
      CloseConnection(ref m_mainService);

      CloseChannel(ref m_mainService_channel);
    }

    #endregion
  }


}

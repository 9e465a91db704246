/*
 * Server side of the IIPCMainService contract. Each operation unpacks its request, forwards it to
 * MainService and returns a result stamped by IPCHelper.OnReturn. Operations that reply turn
 * exceptions into error results, while operations without a reply log and swallow them. A single
 * instance serves all calls with multiple concurrency, so several operations may run at the same
 * time on this object.
 */
using System;
using System.Reflection;
using General = MelnoTec.Common;
using Connection = MelnoTec.DMS.Connection;
using System.ServiceModel;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace TorroNix.IPC
{
  /// <summary>
  /// Command interface for command that do not require user interaction.
  /// </summary>
  [ServiceBehavior(Namespace = "http://schemas.dms-vendor.example/TelneTec/", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph=Int32.MaxValue)]
  class IPCInterface : IDisposable, IIPCMainService
  {
    /// <summary>
    /// Range of client API versions that Initialize accepts.
    /// </summary>
    internal const uint MinSupportedAsClientAPIVersion = 1;
    internal const uint MaxSupportedAsClientAPIVersion = 2;
    
    public IPCInterface()
    {
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    public void BringWindowToFront()
    {
      try
      {
        // Errors are only logged; the caller gets no reply either way.
        MainService.BringWindowToFront();
      }
      catch (Exception ex)
      {
        General.Logging.WriteException(ex);
      }
    }

    public void DocumentClosed(DocumentClosedRequest req)
    {
      try
      {
        // A missing StopAfterUpdate is read as false.
        MainService.DocumentClosed(req.FilePath, req.StopAfterUpdate??false);
      }
      catch (Exception ex)
      {
        General.Logging.WriteException(ex);
      }
    }

    #region Goto Link

    public void GotoLink(GotoLinkRequest req)
    {
      try
      {
        MainService.GotoLink(req.Uri, req.Action);
      }
      catch (Exception ex)
      {
        General.Logging.WriteException(ex);
      }
    }

    #endregion

    #region IIPCCommandService Member

    public InitializeResult Initialize(InitializeRequest req)
    {
      try
      {
        // Refuses the handshake with InstanceNotReady and code -1 until WindowManager reports the
        // application active; the catch below turns the exception into the result.
        if (!General.Singleton<WindowManager, WindowManager>.Instance.ApplicationActive)
          throw new RequestException(RequestResultType.InstanceNotReady, -1, null);

        InitializeResult res = new InitializeResult();
        // This is set before the check, so a rejection still tells the client the highest version
        // offered here.
        res.APIVersion = IPCInterface.MaxSupportedAsClientAPIVersion;
        res.ClientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        
        // Rejects a client maximum below 1, a missing maximum with a minimum below 1, or a minimum
        // above 2. For example, min 3 is rejected, while min 1 with max 0 passes.
        if ((req.MaxAPIVersion > 0 && req.MaxAPIVersion < IPCInterface.MinSupportedAsClientAPIVersion)
          || (req.MaxAPIVersion == 0 && req.MinAPIVersion < IPCInterface.MinSupportedAsClientAPIVersion)
          || (req.MinAPIVersion > IPCInterface.MaxSupportedAsClientAPIVersion)
        )
        {
          res.Type = RequestResultType.InvalidAPIVersion;
          return IPCHelper.OnReturn(res);
        }

        // Max 0 means no upper bound and gives 2; otherwise the lower of the two maxima is used,
        // so max 5 gives 2 and max 1 gives 1.
        res.APIVersion = req.MaxAPIVersion == 0 ? IPCInterface.MaxSupportedAsClientAPIVersion : Math.Min(req.MaxAPIVersion, IPCInterface.MaxSupportedAsClientAPIVersion);
        return IPCHelper.OnReturn(res);
      }
      catch (Exception ex)
      {
        return IPCHelper.OnReturn<InitializeResult>(ex);
      }
    }

    public PerformFileActionResult PerformFileAction(PerformFileActionRequest req)
    {
      try
      {
        // Both the result and the exception paths go through OnReturn, so every reply carries a
        // call id.
        return IPCHelper.OnReturn(MainService.PerformFileAction(req.ActionLink, req.FileData));
      }
      catch (Exception ex)
      {
        return IPCHelper.OnReturn<PerformFileActionResult>(ex);
      }
    }

    #endregion

    #region SaveFileAs

    public SaveFileAsResult SaveFileAs(SaveFileAsRequest req)
    {
      try
      {
        var res = MainService.SaveFileAs(req.SourceFile, req.FileName, req.CreateCheckout);
        return IPCHelper.OnReturn(res);
      }
      catch (Exception ex)
      {
        return IPCHelper.OnReturn<SaveFileAsResult>(ex);
      }
    }

    #endregion

    #region ILookupPhoneNumber Members

    public LookupPhoneNumberResult LookupPhoneNumber(LookupPhoneNumberRequest req)
    {
      try
      {
        var res = MainService.LookupPhoneNumber(req.ConnectionUris, req.PhoneNumber);
        return IPCHelper.OnReturn<LookupPhoneNumberResult>(res);
      }
      catch (Exception ex)
      {
        return IPCHelper.OnReturn<LookupPhoneNumberResult>(ex);
      }
    }

    #endregion

  }
}

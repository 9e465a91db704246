// Service of the "sme" process mode (IIPCAppAccess): version handshake, impersonalisation token request, keep-alive watchdog, exit.
using System;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using TorroNix.Models;

namespace TorroNix.IPC
{
  /// <summary>
  /// A single service object takes all calls, and several calls may run at once. The shared state
  /// therefore lives in static fields that are read and written through Interlocked, and any window
  /// work is passed to the GUI dispatcher.
  /// </summary>
  [ServiceBehavior(Namespace = "http://schemas.dms-vendor.example/TelneTec/", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
  public class IPCAppAccess : MelnoTec.SME.IIPCAppAccess
  {
    /// <summary>The process ends when no KeepAlive came for two keep-alive intervals.</summary>
    internal static readonly TimeSpan KeepAliveTimeout = TimeSpan.FromSeconds(2 * MelnoTec.DMS.Globals.KeepAliveInterval);

    /// <summary>
    /// This holds the UTC ticks of the last KeepAlive. It is set when the type is initialised and
    /// reset in Initialize. Access goes through Interlocked so that timer and service threads
    /// always see a whole 64-bit value.
    /// </summary>
    private static long s_lastKeepAliveTicks = DateTime.UtcNow.Ticks;
    /// <summary>
    /// The timer is kept in a static field so that Shutdown can dispose it.
    /// </summary>
    private static Timer s_watchdog;
    /// <summary>
    /// This stays null until Initialize has run. Until then, CreateImpersonalisationToken answers
    /// InstanceNotReady and Shutdown does not reach the GUI.
    /// </summary>
    private static Dispatcher s_dispatcher;

    /// <summary>Called on the GUI thread before the message loop runs.</summary>
    public static void Initialize()
    {
      // CurrentDispatcher returns the dispatcher of the calling thread, so Initialize must run on
      // the GUI thread.
      s_dispatcher = Dispatcher.CurrentDispatcher;
      // The time before Initialize does not count toward the timeout.
      Interlocked.Exchange(ref s_lastKeepAliveTicks, DateTime.UtcNow.Ticks);
      // The callback runs on a thread-pool thread one timeout after start and then again every
      // timeout. For example, with a 10 s timeout and the last KeepAlive at 0 s, the check at 10 s
      // sees exactly 10 s, which is not more than the timeout. The check at 20 s then shuts down.
      // Exit therefore comes between one and two timeouts after the last KeepAlive.
      s_watchdog = new Timer(_ =>
      {
        if (IsExpired(DateTime.UtcNow))
        {
          MelnoTec.Common.Logging.WriteInfo("SME: no keep-alive received, exiting");
          Shutdown();
        }
      }, null, KeepAliveTimeout, KeepAliveTimeout);
    }

    /// <summary>
    /// The comparison is strictly greater, so an elapsed time equal to the timeout does not count
    /// as expired. The current time is a parameter, so any moment can be checked.
    /// </summary>
    internal static bool IsExpired(DateTime utcNow) => utcNow - new DateTime(Interlocked.Read(ref s_lastKeepAliveTicks), DateTimeKind.Utc) > KeepAliveTimeout;

    private static void Shutdown()
    {
      // Shutdown can run from Exit and from the timer. Disposing stops further ticks, and the null
      // check covers a Shutdown before Initialize.
      s_watchdog?.Dispose();
      // BeginInvoke queues the shutdown without waiting, so neither the timer thread nor the
      // service call blocks on the GUI thread.
      s_dispatcher?.BeginInvoke(new Action(() => Application.Current?.Shutdown()));
    }

    /// <summary>The same version handshake as the notification service's.</summary>
    public InitializeResult Initialize(InitializeRequest req)
    {
      // The handshake is passed to a new IPCNotificationInterface, which is disposed after the
      // call.
      using (var notificationService = new IPCNotificationInterface())
        return notificationService.Initialize(req);
    }

    /// <summary>Asks the user (dialog over the requesting window) to log in and create an impersonalisation token.</summary>
    public CreateImpersonalisationTokenResult CreateImpersonalisationToken(CreateImpersonalisationTokenRequest req)
    {
      try
      {
        // Without the GUI dispatcher there is no thread to show the dialog on.
        if (s_dispatcher == null)
          throw new RequestException(RequestResultType.InstanceNotReady, -1, null);
        // Invoke blocks this service thread until the modal dialog closes. Because calls may run
        // at once, KeepAlive calls are still handled meanwhile, and the watchdog keeps seeing
        // them.
        RequestImpersonalisationDataModel model = s_dispatcher.Invoke(() =>
        {
          var m = new RequestImpersonalisationDataModel(req, req.ParentWindow);
          var w = new Window { Title = req.ApplicationName ?? string.Empty, DataContext = m, Content = new TorroNix.Views.RequestImpersonalisationView(), SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner };
          // The owner is the native handle from the request, so CenterOwner centres the dialog
          // over the requesting window.
          new WindowInteropHelper(w).Owner = req.ParentWindow;
          w.ShowDialog();
          return m;
        });
        // An error the dialog recorded is rethrown here, so the catch below turns it into a
        // result.
        if (model.Exception != null)
          throw model.Exception;
        // A dialog closed without a token counts as a user cancel.
        if (string.IsNullOrEmpty(model.Token))
          throw new RequestException(RequestResultType.UserCancel, 0, null);
        return IPCHelper.OnReturn(new CreateImpersonalisationTokenResult { Token = model.Token });
      }
      catch (Exception ex)
      {
        // Every failure, including InstanceNotReady, is returned as a result through
        // IPCHelper.OnReturn.
        return IPCHelper.OnReturn<CreateImpersonalisationTokenResult>(ex);
      }
    }

    /// <summary>
    /// This only refreshes the timestamp that the watchdog reads.
    /// </summary>
    public void KeepAlive() => Interlocked.Exchange(ref s_lastKeepAliveTicks, DateTime.UtcNow.Ticks);

    public void Exit() => Shutdown();
  }
}

/*
 * Builds the pop-up view model for a phone call and looks up the other party's number on every
 * connection that has phone lookup turned on, presenting the hits grouped per source. The
 * constructor subscribes to the call's Changed event, and CallStateChanged decides when to show or
 * close the notification and starts LoadData on a pool thread. LoadData first asks running client
 * sessions over IPC, then connects directly to any server still unanswered and queries its
 * plugins. Results are filled from background threads under m_listLock, which BeforeShow registers
 * with WPF, and Dispose detaches from and disposes the call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorroNix.IPC;
using TorroNix.Properties;
using MelnoTec.Common;
using MelnoTec.Common.GUI;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;

namespace TorroNix
{
   internal class PhoneNotificationModel:ViewModelBase, IDisposable 
   {
       private IPhoneCall m_call;
       /// <summary>
       /// Guards Results. The same object is handed to EnableCollectionSynchronization, so WPF
       /// takes it while reading Results as the lookup threads add groups.
       /// </summary>
       private Object m_listLock = new object();
       /// <summary>
       /// In dialing mode Number comes from m_dialingNumber, and the notification is shown straight
       /// from the constructor without any lookup.
       /// </summary>
       private bool m_dialingMode = false;
       private String m_dialingNumber = null;
       /// <summary>
       /// Set once the lookup has started, so later Changed events cannot start LoadData or show
       /// the notification a second time.
       /// </summary>
       private bool m_shown = false;
       public string gid = Guid.NewGuid().ToString();

       public event EventHandler Close;

       public ObservableCollection<PhoneLookupGroupResultModel> Results { get; } =
           new ObservableCollection<PhoneLookupGroupResultModel>();

       public PhoneNotificationModel(IPhoneCall call,bool dialingMode = false,String dialingNumber = null)
       {
           m_call = call;
           m_call.Changed += CallStateChanged;
           m_dialingMode = dialingMode;
           m_dialingNumber = dialingNumber;

           // Hangs up and then raises Close with this model as sender.
           this.HangUpCommand = new DelegateCommand(() =>
           {               
               m_call.HangUp();
               this.Close?.Invoke(this,EventArgs.Empty);
           });
           
           // Outside dialing mode the state is checked at once, because the call may already be in
           // a state that should show or close the notification.
           if (!m_dialingMode)
               CallStateChanged(this, EventArgs.Empty);
           else
               Singleton<PhoneNotifications, PhoneNotifications>.Instance.ShowNotification(this);
       }

       internal void BeforeShow()
       {
           // Must run before the view binds Results; otherwise adding groups from the lookup
           // threads is refused by WPF's collection view.
           System.Windows.Data.BindingOperations.EnableCollectionSynchronization(Results, m_listLock);
       }

       private void LoadData()
       {
           try {
               var number = Number;
               var all_servers =
                   ConnectionManager.GetCloudConnections().Concat(ConnectionManager.GetServers()).Where(t => t.DoPhoneLookup).ToList();
               // Keyed by Uri, so two connections with the same Uri share one entry, and the name
               // assigned last is used in headers.
               var completed = new Dictionary<string, bool>();
               var connNames = new Dictionary<string,string>();
               foreach (var v in all_servers)
               {
                   completed[v.Uri] = false;
                   connNames[v.Uri] = v.Name;
               }

               // With no lookup-enabled connection nothing is queried; the finally block still
               // clears IsLoading.
               if (completed.Count == 0) return;
               foreach (var v in GetClientSessions())
               {
                   try
                   {
                       // Each session is asked only for URIs not yet answered. Example: with URIs
                       // A, B and C, if the first session answers A and B, the next session is
                       // asked for C alone.
                       foreach (var vv in v.LookupPhoneNumber(number,
                           completed.Where(t => t.Value == false).Select(t => t.Key).ToArray()))
                       {
                           // A null Results leaves that URI unanswered, so another session or the
                           // direct connection retries it; an empty list counts as answered.
                           if (vv.Results == null) continue;
                           completed[vv.ConnectionUri] = true;
                           // Null and empty ResultGroup fall into the same group, whose header is
                           // just the connection name.
                           foreach (var vvv in vv.Results.GroupBy(t => t.ResultGroup ?? string.Empty))
                           {
                               lock (m_listLock)
                               {
                                   var results = new PhoneLookupGroupResultModel();
                                   // Header is the connection name alone or "group - connection",
                                   // e.g. "Contacts - Main".
                                   if (string.IsNullOrEmpty(vvv.Key))
                                       results.ResultGroup = connNames[vv.ConnectionUri];
                                   else
                                       results.ResultGroup = vvv.Key + " - " + connNames[vv.ConnectionUri];
                                   foreach (var vvvv in vvv)
                                   {
                                       // Links from these hits are opened through the same session
                                       // that returned them.
                                       results.Results.Add(new PhoneLookupResultModel(vvvv,(l) =>
                                           this.CallIPCLink(v, l)));
                                   }
                                   
                                   this.Results.Add(results);
                               }
                               // Cleared as soon as the first group arrives, so the view shows
                               // hits while other sources are still being queried.
                               this.IsLoading = false;
                           }
                       }
                   }
                   catch (Exception ex)
                   {
                       // A failing session is logged and skipped; the URIs it did not answer stay
                       // open for later sessions or the direct pass.
                       Logging.WriteException(ex);
                       continue;
                   }
                   if (completed.All(a => a.Value))
                       break;
               }

               if (completed.Any(a => !a.Value))
               {
                   // Every URI no session answered is queried directly, in parallel; ForEach
                   // blocks until all are done, so the finally block runs after them.
                   Parallel.ForEach( all_servers.Where(a => !completed[a.Uri]).ToArray(), (a) =>
                   {
                       try
                       {
                           if (!this.Connect(a).Result) return;
                           foreach (var plugin in a.Plugins)
                           {
                               try
                               {
                                   // An exception or a null result skips only this plugin; the
                                   // other plugins of the same connection are still asked.
                                   var results = plugin.Addon.LookupPhoneNumber(number);
                                   if (results == null)
                                       continue;
                                   lock (m_listLock)
                                   {
                                       foreach (var v in results.GroupBy(t => t.ResultGroup ?? string.Empty))
                                       {
                                           var resultset = new PhoneLookupGroupResultModel();
                                           if (string.IsNullOrEmpty(v.Key))
                                               resultset.ResultGroup = a.Name;
                                           else
                                               resultset.ResultGroup = v.Key + " - " + a.Name;
                                           foreach (var vv in v)
                                           {
                                               // These hits came from no client session, so their
                                               // links open through CallClientLink.
                                               resultset.Results.Add(new PhoneLookupResultModel(vv,(link)=>CallClientLink(link)));
                                           }

                                           this.Results.Add(resultset);
                                           IsLoading = false;
                                       }
                                   }
                               }
                               catch (Exception ex)
                               {
                                   Logging.WriteException(ex);
                               }
                           }
                           // Reached only after a successful Connect and when no exception escaped
                           // the plugin loop.
                           a.Disconnect();
                       }
                       catch (Exception ex)
                       {
                           Logging.WriteException(ex);
                       }
                   });
               }
          }
           finally
           {
               IsLoading = false;
           }
       }

       private void CallIPCLink(IPCConnection conn, string link)
       {
           // The notification closes before the link opens. If the session fails, CallClientLink
           // is used instead and raises Close a second time.
           this.Close?.Invoke(this, EventArgs.Empty);
           try
           {
               conn.GotoLink(link, OpenType.Default);
           }
           catch (Exception ex)
           {
               Logging.WriteException(ex);
               CallClientLink(link);
           }
       }
       private void CallClientLink(string link)
       {
           this.Close?.Invoke(this, EventArgs.Empty);
           Program.OpenDMSInstance("dms://" + link);
       }

       /// <summary>
       /// False when Connect returns false or throws; otherwise the outcome of the connection's
       /// plugin loading task.
       /// </summary>
       async Task<bool> Connect(SystemConnection conn)
       {
           try
           {
               if (!conn.Connect(false, false, true)) return false;
           }
           catch
           {
               return false;
           }
           return await conn.PluginLoadingTask;
       }
       

       /// <summary>
       /// Lazy: each process is checked only when the caller asks for the next session, so
       /// LoadData's early break leaves the rest unchecked. Only processes with the current process
       /// name in the same Windows session are considered, the current process included.
       /// </summary>
       internal static IEnumerable<IPCConnection> GetClientSessions()
       {
           using (var cur = Process.GetCurrentProcess())
           {
               foreach (var v in Process.GetProcessesByName(cur.ProcessName))
               {
                   if (cur.SessionId != v.SessionId) continue;
                   var Mutexname = "DMSMasterService" + v.Id;
                   Mutex socketMutex = null;
                   try
                   {
                       // Only the existence of this mutex matters, so the handle is closed right
                       // away; a process without it is skipped.
                       socketMutex = Mutex.OpenExisting(Mutexname);
                   }
                   catch
                   {
                       continue;
                   }
                   socketMutex.Close();
                   IPCConnection conn = null;
                   try
                   {
                       var _conn = new IPCConnection(v.Id);
                       // A session whose Initialize returns false or throws is skipped silently.
                       if (_conn.Initialize()) conn = _conn;
                   }
                   catch
                   {
                   }
                   if (conn == null) continue;
                   yield return conn;
               }
           }
        }


       private void CallStateChanged(object sender, EventArgs e)
       {
           // Serializes Changed events from different threads, so m_shown is tested and set by one
           // handler at a time.
           lock (this)
           {
               if (m_dialingMode)
               {
                   var state = m_call.State;
                   // A dialed call closes the notification as soon as it is neither ringing nor
                   // connected.
                   if (state != CallState.RINGING && state != CallState.CONNECTED)
                   {
                       this.Close?.Invoke(null, EventArgs.Empty);
                       return;
                   }
               }
               else if (m_call.State == CallState.ONTHEPHONE)
               {              
                   this.Close?.Invoke(null, EventArgs.Empty);
                   return;
               }
               else 
               {
                   if (!m_shown && !string.IsNullOrEmpty(this.Number))
                   {
                       CallState state = m_call.State;

                       // Shown when the call has the Origin_Call flag, or when its state is
                       // neither RINGING nor CONNECTED; only when a number is known.
                       if (m_call.Orgins.HasFlag(CallOrgins.Origin_Call) || (state != CallState.RINGING && state != CallState.CONNECTED))
                       {
                           m_shown = true;
                           this.IsLoading = true;
                           // IsLoading is set first so the view shows loading while LoadData runs
                           // off the event thread.
                           Task.Run(() =>
                           {
                               this.LoadData();
                           });
                           Singleton<PhoneNotifications, PhoneNotifications>.Instance.ShowNotification(this);
                       }
                   }
               }
           }
       }

       public bool Inbound => m_call.Orgins.HasFlag(CallOrgins.Origin_Call);

       public DelegateCommand HangUpCommand { get; set; }

       public bool DialingMode => m_dialingMode;

       public string CallSubType
       {
           get
           {
               if (m_call == null) return string.Empty;
               // Missed is checked first, so a call with both flags reads as Missed.
               if (m_call.Orgins.HasFlag(CallOrgins.Mailbox_Missed))
                   return tr._("Missed",new object[0]);
               if (m_call.Orgins.HasFlag(CallOrgins.Mailbox_Voicemail))
                   return tr._("Voicemail", new object[0]);
               return string.Empty;
           }
       }

       public string Number
       {
           get
           {
               if (m_call == null)
                   return string.Empty;
               if (m_dialingMode)
                   return m_dialingNumber;

               // For dialed calls the other party is CalledId; otherwise CallerId.
               return m_call.Orgins.HasFlag(CallOrgins.Origin_Dial) ? m_call.CalledId : m_call.CallerId;
           }
       }
       
       public DelegateCommand<IActionLink> ActionCommand
       {
           get { return GetProperty(() => ActionCommand); }
           set { SetProperty(() => ActionCommand, value); }
       }

       public bool IsLoading
       {
           get { return GetProperty(() => IsLoading); }
           // Also written from the lookup threads; ViewModelBase raises the change notification on
           // each set.
           set { SetProperty(() => IsLoading, value); }
       }

       public void Dispose()
       {
           if (m_call != null)
           {
               // Unsubscribed before disposing, so no handler runs against the disposed call; with
               // m_call null, a second Dispose does nothing and Number and CallSubType return
               // empty.
               m_call.Changed -= CallStateChanged;
               ((IDisposable)m_call).Dispose();
               m_call = null;
           }
       }

      
       /// <summary>
       /// ResultGroup raises no change notification; LoadData sets it before adding the group to
       /// Results.
       /// </summary>
       public class PhoneLookupGroupResultModel:ViewModelBase
       {
           private string _resultGroup;
           private readonly ObservableCollection<PhoneLookupResultModel> _results = new ObservableCollection<PhoneLookupResultModel>();
        
           public PhoneLookupGroupResultModel()
           {
              
           }

           public string ResultGroup
           {
               get => _resultGroup;
               set => _resultGroup = value;
           }

           public ObservableCollection<PhoneLookupResultModel> Results => _results;
       }
       
       /// <summary>
       /// One entry per action of a hit. Both constructors forward the action's link to the
       /// parent's ExecuteLink, which opens it through CallIPCLink or CallClientLink.
       /// </summary>
       public class PhoneLookupResultActionModel:ViewModelBase
       {
           private PhoneLookupResultModel _parent;
           private String _displayName;
           private readonly DelegateCommand _actionCommand;
           public PhoneLookupResultActionModel(PhoneLookupResultModel parent, IActionLink action)
           {
               this.DisplayName = action.DisplayName;
               _parent = parent;
               _actionCommand = new DelegateCommand(() =>
               {
                   _parent.ExecuteLink(action.Link);
               });
           }
           
           public PhoneLookupResultActionModel(PhoneLookupResultModel parent, PhoneLookupAction action)
           {
               this.DisplayName = action.DisplayName;
               _parent = parent;
               _actionCommand = new DelegateCommand(() =>
               {
                   _parent.ExecuteLink(action.ActionLink);
               });
           }

           public string DisplayName
           {
               get => _displayName;
               private set => _displayName = value;
           }

           public DelegateCommand ActionCommand => _actionCommand;
       }
       /// <summary>
       /// The two constructors take the two lookup result types and copy the same fields from each.
       /// </summary>
       public class PhoneLookupResultModel:ViewModelBase
       {
           private string _resultGroup;
           private String _displayText;
           private readonly List<PhoneLookupResultActionModel> _actions = new List<PhoneLookupResultActionModel>();
           private readonly Action<String> _executeLink;
           public PhoneLookupResultModel(IPhoneLookupResult result,Action<String> executeLink)
           {
               this.DisplayText = result.DisplayText;
               this.ResultGroup = result.ResultGroup;
               _executeLink = executeLink;
               // Null Actions leaves the action list empty.
               if (result.Actions != null)
               {
                   foreach (var v in result.Actions)
                   {
                       this.Actions.Add(new PhoneLookupResultActionModel(this,v));
                   }
               }
           }
           
           public PhoneLookupResultModel(PhoneLookupResult result,Action<String> executeLink)
           {
               this.DisplayText = result.DisplayText;
               this.ResultGroup = result.ResultGroup;
               _executeLink = executeLink;
               if (result.Actions != null)
               {
                   foreach (var v in result.Actions)
                   {
                       this.Actions.Add(new PhoneLookupResultActionModel(this,v));
                   }
               }
           }

           public string ResultGroup
           {
               get => _resultGroup;
               private set => _resultGroup = value;
           }

           public string DisplayText
           {
               get => _displayText;
               private set => _displayText = value;
           }

           public Action<string> ExecuteLink => _executeLink;

           /// <summary>
           /// Filled only in the constructors; as a plain List it sends no change notifications.
           /// </summary>
           public List<PhoneLookupResultActionModel> Actions => _actions;
       }
   }
}

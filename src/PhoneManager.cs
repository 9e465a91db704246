/*
 * Connects to a telephone line through the JulMar TAPI wrapper, using the line named in
 * ConfigManager's phone settings, and dials numbers on it after normalizing them. A single shared
 * PhoneManager builds the TAPI session in Update and tears it down in _Dispose. It rebuilds that
 * session whenever the Enabled or Line setting changes. TAPI events are matched against
 * _activePhoneCalls, a list shared under a lock on the manager. The matching PhoneCall wrapper
 * then maps TAPI flags to the plugin's CallState and origin values and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.RegularExpressions;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.DMS.ClientPlugin.API;
using JulMar.Atapi;
using System.Windows.Threading;
using CallState = MelnoTec.DMS.ClientPlugin.API.CallState;

namespace TorroNix
{
    public class PhoneManager : IPhoneManager, IDisposable
    {
        private TapiManager _taPi = null;
        private TapiLine _tapiLine = null;
        /// <summary>
        /// Holds the wrappers that TAPI events are routed to; guarded by lock(this) on the manager.
        /// The PhoneCall constructor adds a wrapper, and the Idle state or Dispose removes it.
        /// </summary>
        readonly List<PhoneCall> _activePhoneCalls = new List<PhoneCall>();
        /// <summary>
        /// Only affects _OnNewCall, which wraps and reports calls that were not dialed through
        /// MakeCall.
        /// </summary>
        private bool _listenerMode = false;
        private static PhoneManager _instance;

        private PhoneManager(bool listenerMode)
        {
            // The result is discarded; the call only evaluates PluginManager.Instance before the
            // line is set up.
            PluginManager.Instance.ToString();
            _listenerMode = listenerMode;

            // Update runs before the config handlers are attached, so construction always makes
            // one attempt with the current settings.
            Update();

            ConfigManager.Instance.Phone.Enabled.PropertyChanged += _ConfigPhonePropertiesChanged;
            ConfigManager.Instance.Phone.Line.PropertyChanged += _ConfigPhonePropertiesChanged;
        }

        public static PhoneManager Instance
        {
            get
            {
                // Created lazily with listener mode off. CreateInstance disposes the previous
                // instance and replaces it.
                if (_instance == null)
                    _instance = new PhoneManager(false);
                return _instance;
            }
        }

        private static void _SetInstance(PhoneManager phoneManager)
        {
            _instance = phoneManager;
        }

        /// <summary>
        /// After this, the next read of Instance builds a fresh manager with listener mode off.
        /// </summary>
        public static void DisposeInstance()
        {
            _instance?.Dispose();
            _instance = null;
        }

        /// <summary>
        /// The old instance is disposed first, so it releases its line and config subscriptions
        /// before the new one opens TAPI.
        /// </summary>
        public static void CreateInstance(bool listenerMode)
        {
            _instance?.Dispose();
            _SetInstance(new PhoneManager(listenerMode));
        }

        /// <summary>
        /// Rebuilds when the configured switch disagrees with whether a line is actually open, or
        /// when an open line's name differs from a non-empty configured name. Example: Enabled is
        /// true but no line could be opened, so IsEnabled is false and any change retries. A Line
        /// cleared to empty keeps the current line.
        /// </summary>
        private void _ConfigPhonePropertiesChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Enabled != IsEnabled || (IsEnabled && (!string.IsNullOrEmpty(Line)) && _tapiLine.Name != Line))
                Update();
        }

        /// <summary>
        /// True only while Update has picked a line; every _Dispose sets _tapiLine back to null.
        /// </summary>
        public bool IsEnabled => _tapiLine != null;

        /// <summary>
        /// Always tears down first, so each call is a full rebuild. Every failure is logged and
        /// returns with no line selected, leaving IsEnabled false.
        /// </summary>
        internal void Update()
        {
            _Dispose();

            if (!Enabled)
                return;

            try
            {
                _taPi = new TapiManager("WS2TAPI");
                if (!_taPi.Initialize())
                {
                    Logging.WriteError("Telefon konnte nicht initialisiert werden. TAPI3 konnte nicht gestartet werden!");
                    return;
                }

                // Handlers are attached only after Initialize succeeds; _Dispose detaches them
                // before shutdown.
                _taPi.NewCall += _OnNewCall;
                _taPi.CallStateChanged += _OnCallStateChanged;
                _taPi.CallInfoChanged += _TaPi_CallInfoChanged;
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                return;
            }

            try
            {
                // A configured name must equal the TAPI line name exactly (case-sensitive ==); an
                // empty name takes the first line TAPI reports.
                if (!string.IsNullOrEmpty(Line))
                {
                    _tapiLine = _taPi.Lines.FirstOrDefault(a => a.Name == Line);
                    if (_tapiLine == null)
                    {
                        Logging.WriteError($"Es konnte kein passendes Telefon '{Line}' ausgewählt werden.");
                        _Dispose();
                        return;
                    }
                }
                else
                {
                    _tapiLine = _taPi.Lines.FirstOrDefault();
                    if (_tapiLine == null)
                    {
                        Logging.WriteError("Es konnte kein Telefon ausgewählt werden.");
                        _Dispose();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteError("Es konnten keine Anrufe auf dem TAPI3 Telefon überwacht werden.");
                Logging.WriteException(ex);
                _Dispose();
                return;
            }
            try
            {
                // If monitoring cannot start, the already selected line and the manager are
                // released again.
                _tapiLine.Monitor();
            }
            catch (Exception ex)
            {
                Logging.WriteError("Es konnten keine Anrufe auf dem TAPI3 Telefon überwacht werden.");
                Logging.WriteException(ex);
                _Dispose();
            }
        }

        /// <summary>
        /// Returns null when no line is open or TAPI returns no call. Example: "+49 30 123" becomes
        /// "0049 30 123", then "004930123". Because it is not local, an external prefix "0" makes
        /// it "0004930123".
        /// </summary>
        public IPhoneCall MakeCall(string number)
        {
            if (_tapiLine == null)
                return null;


            bool isLocalCall = false;
            // The local test runs on the raw, untrimmed input, before "+" is replaced and
            // separators are stripped.
            if (!string.IsNullOrEmpty(IsLocalRegex))
                isLocalCall = Regex.IsMatch(number, IsLocalRegex);

            var numberToDial = number.Trim();

            if (numberToDial.StartsWith("+"))
                numberToDial = CountryPrefix + numberToDial.Substring(1);

            // Spaces, dashes, parentheses and letters are removed here, so the external prefix is
            // added afterwards and is never stripped.
            numberToDial = Regex.Replace(numberToDial, @"[^\d*#]+", string.Empty); // allowed characters for dialing

            if (!isLocalCall && !string.IsNullOrEmpty(ExtLinePrefix))
                numberToDial = ExtLinePrefix + numberToDial;

            ITapiCall tapiCall = _tapiLine.MakeCall(numberToDial);
            if (tapiCall == null)
                return null;

            // The constructor registers the wrapper, so later state events for this call reach it.
            // The notification shows the number as entered, not the dialed string.
            var phoneCall = new PhoneCall(this, tapiCall, CallState.Dialing);
            if (ShowNotifications)
                PhoneNotifications.Instance.Dialing(phoneCall, number);

            return phoneCall;
        }

        /// <summary>
        /// The lookup compares ITapiCall references under the manager lock, and the handler runs
        /// outside it. Events for unregistered calls are ignored.
        /// </summary>
        private void _OnCallStateChanged(object sender, CallStateEventArgs e)
        {
            PhoneCall call;
            lock (this)
                call = _activePhoneCalls.FirstOrDefault(a => a?._GetTapiCall() == e.Call);

            call?._StateChanged(e.CallState);
        }

        private void _OnNewCall(object sender, NewCallEventArgs e)
        {
            // Outside listener mode, or with notifications off, no wrapper is made, so these calls
            // are not tracked at all.
            if (ShowNotifications && _listenerMode)
                PhoneNotifications.Instance.NewCall(new PhoneCall(this, e.Call, e.Call.CallOrigin.HasFlag(CallOrigins.Outbound) ? CallState.Dialing : CallState.Ringing));
        }

        private void _TaPi_CallInfoChanged(object sender, CallInfoChangeEventArgs e)
        {
            PhoneCall call;
            lock (this)
                call = _activePhoneCalls.FirstOrDefault(a => a?._GetTapiCall() == e.Call);

            call?._InfoChanged();
        }

        /// <summary>
        /// Disposes the line before shutting down the manager. Errors at each step are logged and
        /// swallowed, so both fields always end up null. Registered call wrappers are left in the
        /// list.
        /// </summary>
        private void _Dispose()
        {
            if (_tapiLine != null)
            {
                try
                {
                    _tapiLine.Dispose();
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
                _tapiLine = null;
            }

            if (_taPi != null)
            {
                try
                {
                    _taPi.NewCall -= _OnNewCall;
                    _taPi.CallStateChanged -= _OnCallStateChanged;
                    _taPi.CallInfoChanged -= _TaPi_CallInfoChanged;
                    _taPi.Shutdown();
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
                _taPi = null;
            }
        }

        /// <summary>
        /// With no active session, it opens a temporary TAPI manager just to read names and shuts
        /// it down again. Any exception yields an empty array.
        /// </summary>
        public string[] GetLineNames()
        {
            if (_taPi != null)
                return _taPi.Lines.Select(a => a.Name).ToArray();

            try
            {
                var tapiMgr = new TapiManager("WS2TAPI");
                string[] lines = Array.Empty<string>();

                if (tapiMgr.Initialize())
                {
                    lines = tapiMgr.Lines.Select(a => a.Name).ToArray();
                    tapiMgr.Shutdown();
                }

                return lines;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Detaches from the config first, so a later setting change cannot rerun Update on a
        /// disposed instance.
        /// </summary>
        public void Dispose()
        {
            ConfigManager.Instance.Phone.Enabled.PropertyChanged -= _ConfigPhonePropertiesChanged;
            ConfigManager.Instance.Phone.Line.PropertyChanged -= _ConfigPhonePropertiesChanged;
            _Dispose();
        }

        public bool Enabled => ConfigManager.Instance.Phone.Enabled.Value;

        public string Line => ConfigManager.Instance.Phone.Line.Value;

        /// <summary>
        /// Matches only single non-zero digits, optionally space-separated or led by "0" or "(0)".
        /// For example, "7", "1 2 3" and "05" match, while "0301234" does not.
        /// </summary>
        public string IsLocalRegex => @"^0?(\s?\(0?\))?[1-9](\s[1-9])*$";
        public string ExtLinePrefix => ConfigManager.Instance.Phone.ExtPrefix.Value;
        /// <summary>
        /// Replaces a leading "+" in MakeCall.
        /// </summary>
        public string CountryPrefix => @"00";
        public string AreaPrefix => @"0";
        public string CountryCode => ConfigManager.Instance.Phone.CountryCode.Value;
        public string AreaCode => ConfigManager.Instance.Phone.AreaCode.Value;
        public string IntPhonePrefix => ConfigManager.Instance.Phone.IntPhonePrefix.Value;

        public bool ShowNotifications => ConfigManager.Instance.Phone.ShowNotifications.Value;
        /// <summary>
        /// Wraps one ITapiCall and caches its mapped state, origin and IDs; Changed is raised after
        /// each update under the wrapper's own lock.
        /// </summary>
        private class PhoneCall : IPhoneCall, IDisposable
        {
            readonly PhoneManager _phoneManager;
            private CallState _state;
            private CallOrgins _orgins;
            private readonly Dispatcher _dispatcher;

            public PhoneCall(PhoneManager phoneManager, ITapiCall call, CallState initialState)
            {
                this._dispatcher = Dispatcher.CurrentDispatcher;

                _phoneManager = phoneManager;
                lock (_phoneManager)
                    _phoneManager._activePhoneCalls.Add(this);
                _tapiCall = call;
                _state = initialState;
                // Fills origin and IDs from the TAPI call immediately, so they are valid before
                // any TAPI event arrives.
                _InfoChanged();
            }

            public event EventHandler Changed;

            internal ITapiCall _GetTapiCall()
            {
                return _tapiCall;
            }

            /// <summary>
            /// Flags are tested in priority order, so a mix such as Connected together with Busy
            /// maps to Connected. Only Idle unregisters the wrapper. Disconnected keeps it
            /// registered, so a later Idle is still delivered.
            /// </summary>
            internal void _StateChanged(JulMar.Atapi.CallState callState)
            {
                if (callState.HasFlag(JulMar.Atapi.CallState.Disconnected))
                    _state = CallState.Disconnected;
                else if (callState.HasFlag(JulMar.Atapi.CallState.Connected))
                    _state = CallState.Connected;
                else if (callState.HasFlag(JulMar.Atapi.CallState.Dialing) || callState.HasFlag(JulMar.Atapi.CallState.Dialtone) || callState.HasFlag(JulMar.Atapi.CallState.Ringback))
                    _state = CallState.Dialing;
                else if (callState.HasFlag(JulMar.Atapi.CallState.Offering))
                    _state = CallState.Ringing;
                else if (callState.HasFlag(JulMar.Atapi.CallState.Busy))
                    _state = CallState.Busy;
                else if (callState.HasFlag(JulMar.Atapi.CallState.Idle))
                {
                    _state = CallState.Disconnected;
                    lock (_phoneManager)
                        _phoneManager._activePhoneCalls.Remove(this);
                }
                else
                    _state = CallState.Unknown;

                lock (this)
                    Changed?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Direction is Outbound if that flag is set, otherwise Inbound. Internal takes
            /// precedence over External. Example: Outbound|External gives Outbound|External, and a
            /// call with neither reach flag gets direction only.
            /// </summary>
            internal void _InfoChanged()
            {
                var orgins = CallOrgins.Unknown;
                if (_GetTapiCall().CallOrigin.HasFlag(JulMar.Atapi.CallOrigins.Outbound))
                    orgins |= CallOrgins.Outbound;
                else
                    orgins |= CallOrgins.Inbound;

                if (_GetTapiCall().CallOrigin.HasFlag(JulMar.Atapi.CallOrigins.Internal))
                    orgins |= CallOrgins.Internal;
                else if (_GetTapiCall().CallOrigin.HasFlag(JulMar.Atapi.CallOrigins.External))
                    orgins |= CallOrgins.External;

                _orgins = orgins;
                _SetCallId(_GetTapiCall().CallerId);
                _SetCalledId(_GetTapiCall().CalledId);

                lock (this)
                    Changed?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// The new state is not set here; it arrives later through CallStateChanged.
            /// </summary>
            public void HangUp()
            {
                _GetTapiCall().Drop();
            }
            
            public CallState State => _state;
            public CallOrgins Orgins => _orgins;
            public string CallerId => _callId;

            private void _SetCallId(string callId)
            {
                _callId = callId;
            }

            public string CalledId => _calledId;

            private void _SetCalledId(string calledId)
            {
                _calledId = calledId;
            }
            private readonly JulMar.Atapi.ITapiCall _tapiCall;
            private string _callId;
            private string _calledId;

            #region IDisposable Support
            private bool myDisposed = false;

            /// <summary>
            /// Only unregisters the wrapper, once; repeated calls do nothing. It does not drop the
            /// call, which is what HangUp does.
            /// </summary>
            protected void Dispose(bool disposing)
            {
                if (!myDisposed)
                {
                    if (disposing == true)
                    {

                        lock (_phoneManager)
                            _phoneManager._activePhoneCalls.Remove(this);
                    }

                    myDisposed = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }
            #endregion
        }
    }
}

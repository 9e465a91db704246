/*
 * Bridges a content-system Connection to a plugin callback channel. The constructor builds the
 * connection by reflection, forwards its item, status, session and custom events to an
 * IConnectionCallbackHandler as serialized callback requests, and registers the instance in a
 * static registry keyed by connection id that all dispatchers for that id share. Requests come in
 * through ConnectionAction, which returns either a serialized return value or a serialized
 * exception descriptor; the InvokeAction/InvokeFunction helpers deserialize positional string
 * parameters for typed delegates. Dispose reverses the constructor and disconnects only when it
 * removes the last dispatcher for that id, the shared entry reports connected, and KeepConnected
 * is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.App.Connect;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.SME.GUI.Progress;
using static TorroNix.FileSystemActions;
using Form = System.Windows.Forms.Form;
using FormBorderStyle = System.Windows.Forms.FormBorderStyle;
using FormStartPosition = System.Windows.Forms.FormStartPosition;
using IProgressParentWindow = MelnoTec.SME.GUI.Progress.IProgressParentWindow;
using ItemNotificationEventArgs = MelnoTec.DMS.App.Connect.ItemNotificationEventArgs;

namespace TorroNix
{
        internal partial class ConnectionDispatch : IDisposable
        {
            /// <summary>
            /// Supplies the registry key (Id) and the ContentConnection used to build the client.
            /// </summary>
            SystemConnection systemConnection;
            
            /// <summary>
            /// Set to null by Dispose after unsubscribing and disposing, so code that runs after
            /// disposal sees null here.
            /// </summary>
            Connection client;
            PluginBridge bridge;
            IConnectionCallbackHandler handler;
            bool disposed = false;
            /// <summary>
            /// Read only by Dispose; when true, the last dispatcher leaves the shared connection
            /// open instead of disconnecting it.
            /// </summary>
            bool keepConnected = false;
            /// <summary>
            /// A fresh GUID string per instance, exposed through Handle, so two dispatchers on the
            /// same connection id can still be told apart.
            /// </summary>
            string handle = Guid.NewGuid().ToString();
            /// <summary>
            /// Per-dispatcher locks keyed by string; Dispose disposes every value while holding a
            /// lock on this dictionary, then empties it.
            /// </summary>
            Dictionary<string, EntryLock> locks = new();

            public ConnectionDispatch(PluginBridge parent, SystemConnection connection, IConnectionCallbackHandler callbackHandler)
            {
                handler = callbackHandler;
                bridge = parent;
                systemConnection = connection;
                client = CreateConnection(connection.ContentConnection);
                
                // Without a handler no events are hooked, since SendCallback would drop them
                // anyway.
                if(callbackHandler is not null) 
                {
                    client.ConnectionStatusChanged += OnConnectionStatusChanged;
                    client.SessionLost += OnSessionLost;
                    client.ItemAdded += OnItemAdded;
                    client.ItemChanged += OnItemChanged;
                    client.ItemCredentialsChanged += OnItemCredentialsChanged;
                    client.ItemLockChanged += OnItemLockChanged;
                    client.ItemRemoved += OnItemRemoved;
                    client.SecondFactorRequired += dbg;
                    client.CustomNotification += OnCustomNotification;
                }

                // The lock on the static registry orders registration against Dispose on other
                // threads. The first dispatcher for an id creates the entry and later ones append;
                // two dispatchers for id "A" give one entry whose list has two items.
                lock (sharedConnections)
                {
                    if(!sharedConnections.ContainsKey(connection.Id))
                        sharedConnections[connection.Id] = new();
                    sharedConnections[connection.Id].Dispatchers().Add(this);
                }
            }

            /// <summary>
            /// Static, so every instance in the process shares it; each value lists the live
            /// dispatchers for one SystemConnection.Id.
            /// </summary>
            private static Dictionary<string, ConnectionEntry> sharedConnections = new();

            /// <summary>
            /// Fire-and-forget. Any exception from serializing or from the handler is logged and
            /// swallowed, so the event source never sees a callback failure.
            /// </summary>
            void SendCallback(string type, object content)
            {
                try
                {
                    if (handler is not null)
                        handler.Callback(new CallbackRequest() { Type = type, SerializedContent = ConnectAPI.Serialize(content) });
                }
                catch (Exception exception)
                {
                    Logging.WriteException(exception);
                }
            }

            /// <summary>
            /// Deserializes the handler's SerializedResult as T. It returns default(T) both when
            /// there is no handler and when anything throws, so callers cannot tell a failed
            /// callback from a default answer.
            /// </summary>
            T SendCallback<T>(string type, object content)
            {
                try
                {
                    if (handler is not null)
                        return ConnectAPI.Deserialize<T>(handler.Callback(new CallbackRequest() 
                        { 
                            Type = type, 
                            SerializedContent = ConnectAPI.Serialize(content) 
                        }).SerializedResult);
                }
                catch (Exception exception)
                {
                    Logging.WriteException(exception);
                }

                return default(T);
            }

            /// <summary>
            /// Copies the event data into a serializable DTO; the raw event args are never
            /// serialized.
            /// </summary>
            void OnSessionLost(object sender, SessionLostEventArgs e) 
                => SendCallback(al.atn(-1783890297), new SerializedSessionLostEventArgs()
                {
                    ByDisconnect = e.ByDisconnect,
                    Message = e.Message,
                });

            /// <summary>
            /// A status change carries no payload, so the content is null.
            /// </summary>
            void OnConnectionStatusChanged(object sender, EventArgs e) 
                => SendCallback(al.atn(-1783890276), null);
            
            void OnItemRemoved(object sender, ItemNotificationEventArgs e) 
                => SendCallback(al.atn(-1783890183), ToNotificationArgs(e));

            void OnItemLockChanged(object sender, ItemNotificationEventArgs e) 
                => SendCallback(al.atn(-1783890218), ToNotificationArgs(e));

            void OnItemCredentialsChanged(object sender, ItemNotificationEventArgs e) 
                => SendCallback(al.atn(-1783890133), ToNotificationArgs(e));
            
            void OnItemChanged(object sender, ItemNotificationEventArgs e) 
                => SendCallback(al.atn(-1783890155), ToNotificationArgs(e));
            
            void OnItemAdded(object sender, ItemNotificationEventArgs e) 
                => SendCallback(al.atn(-1783890078), ToNotificationArgs(e));

            /// <summary>
            /// Data is copied into a new dictionary, so the serialized object does not refer to the
            /// event's own collection.
            /// </summary>
            void OnCustomNotification(object sender, CustomNotificationEventArgs e) 
                => SendCallback(al.atn(-1783890055), new SerializedCustomNotificationEventArgs()
                {
                    Source = e.Source,
                    Name = e.Name,
                    Data = e.Data.ToDictionary(pair => pair.Key, pair => pair.Value),
                });

            /// <summary>
            /// Converts to the plugin API's ItemNotificationEventArgs, flattening each entry into a
            /// string dictionary.
            /// </summary>
            object ToNotificationArgs(ItemNotificationEventArgs args) => new MelnoTec.DMS.ClientPlugin.API.ItemNotificationEventArgs()
            {
                ParentId = args.ParentId,
                Entries = args.Entries.Select(entry => EntryToDictionary(entry)).ToArray(),
            };

            /// <summary>
            /// Copies every key through the indexer. Assignment overwrites rather than throws, so a
            /// repeated key keeps the last value.
            /// </summary>
            Dictionary<string, string> EntryToDictionary(EntryNotifcation entry)
            {
                Dictionary<string, string> values = new();
                foreach (string key in entry.Keys)
                    values[key] = entry[key];

                return values;
            }

            /// <summary>
            /// Protected implementation of Dispose pattern.
            /// </summary>
            /// <param name="disposing"><see langword="true"/> to release both managed and unmanaged resources; <see langword="false"/> to release only unmanaged resources.</param>
            protected virtual void Dispose(bool disposing)
            {
                // Makes repeated Dispose calls no-ops.
                if (disposed) return;

                if (disposing)
                {
                    // Locks are released before the client is torn down.
                    lock (locks)
                    {
                        foreach (EntryLock entryLock in locks.Values)
                            entryLock.Dispose();
                        locks.Clear();
                    }

                    if (client is not null)
                    {
                        client.ConnectionStatusChanged -= OnConnectionStatusChanged;
                        client.SessionLost -= OnSessionLost;
                        client.ItemAdded -= OnItemAdded;
                        client.ItemChanged -= OnItemChanged;
                        client.ItemCredentialsChanged -= OnItemCredentialsChanged;
                        client.ItemLockChanged -= OnItemLockChanged;
                        client.ItemRemoved -= OnItemRemoved;
                        client.SecondFactorRequired -= dbg;
                        client.CustomNotification -= OnCustomNotification;

                        bool wasConnected = false;

                        // Removal and the count check happen under the same lock the constructor
                        // uses, so the emptied entry is removed before another constructor can
                        // append to it. A later constructor for the same id creates a fresh entry.
                        lock (sharedConnections)
                        {
                            ConnectionEntry entry = sharedConnections[systemConnection.Id];
                            entry.Dispatchers().Remove(this);

                            if (entry.Dispatchers().Count == 0)
                            {
                                sharedConnections.Remove(systemConnection.Id);
                                // wasConnected is read only when this was the last dispatcher;
                                // otherwise it stays false, so a dispatcher that still shares the
                                // connection never disconnects it.
                                wasConnected = entry.IsConnected();
                            }
                        }

                        // Disconnect failures are ignored so that client.Dispose still runs.
                        if (wasConnected && !KeepConnected)
                            try { client.Disconnect(); } catch { }

                        client.Dispose();
                    }
                    client = null;
                }

                // Marked disposed even when called with disposing false, in which case nothing is
                // released.
                disposed = true;
            }

            #region IDisposable Support

            /// <summary>
            /// Only matters if set before Dispose, which reads it once while tearing down.
            /// </summary>
            public bool KeepConnected
            {
                get { return keepConnected; }
                set { keepConnected = value; }
            }

            public void Dispose()
                => Dispose(true);

            #endregion IDisposable Support

            public SystemConnection Connection 
                => systemConnection;
            public string Handle 
                => handle;

            /// <summary>
            /// Never throws to the caller: errors are logged where needed and turned into a
            /// SerializedException. Data is filled through the out argument on success.
            /// </summary>
            public ConnectionActionResult ConnectionAction(ConnectionActionRequest request)
            {
                ConnectionActionResult result = new ConnectionActionResult();
                try 
                {
                    result.SerializedReturn = dbj(request, out result.Data);
                } 
                catch (LoginException e) 
                {
                    // Login failures add SecondFactorKey as a fourth serialized parameter after
                    // type, code and message.
                    result.Exception = new SerializedException()
                    {
                        Type = al.atn(-1783889985),
                        SerializedParameters = 
                            SerializeParameters(new object[] { e.Type, e.Code, e.Message, e.SecondFactorKey }),
                    };
                } 
                catch (ConnectionException e) 
                {
                    result.Exception = new SerializedException()
                    {
                        Type = al.atn(-1783890038),
                        SerializedParameters = 
                            SerializeParameters(new object[] { e.Type, e.Code, e.Message }),
                    };
                } 
                catch (Exception e) 
                {
                    // Unexpected exceptions are logged and reported under the same type tag as
                    // ConnectionException, with ExceptionErrorType.Other and code -101.
                    Logging.WriteException(e);
                    result.Exception = new SerializedException()
                    {
                        Type = al.atn(-1783890038),
                        SerializedParameters = 
                            SerializeParameters(new object[] { ExceptionErrorType.Other, -101L, e.Message }),
                    };
                }

                return result;
            }


            /// <summary>
            /// Runs UI work inside an invisible modal form. The action gets a FormsParentWindow
            /// over that form and its return value is captured by the closure.
            /// </summary>
            T RunWithParentWindow<T>(IParentWindow parentWindow, Func<IParentWindow, T> action)
            {
                Func<T> show = () =>
                {
                    T result = default(T);
                    IntPtr owner = IntPtr.Zero;

                    if (parentWindow is not null)
                    {
                        // Prefers the parent's enabled popup, such as an already open dialog, as
                        // the owner; it falls back to the parent handle itself.
                        owner = Win32.GetWindow(parentWindow.Handle, Win32.GetWindowCmd.GW_ENABLEDPOPUP);
                        if (owner == IntPtr.Zero)
                            owner = parentWindow.Handle;
                    }

                    // Borderless, hidden from the taskbar, fully transparent and shrunk to 0x0 on
                    // Load, so only the dialogs the action opens are visible.
                    Form form = new Form();
                    form.FormBorderStyle = FormBorderStyle.None;
                    form.ShowInTaskbar = false;
                    form.Size = new System.Drawing.Size(1, 1);
                    form.Opacity = 0.0;
                    form.Load += (sender, e) => form.Size = new System.Drawing.Size(0, 0);
                    form.Shown += (sender, e) =>
                    {
                        try
                        {
                            result = action(new FormsParentWindow(form, false));
                        }
                        finally
                        {
                            // Setting DialogResult closes the modal loop even if the action
                            // throws; without it ShowDialog would never return.
                            form.DialogResult = System.Windows.Forms.DialogResult.OK;
                        }
                    };
                    if (owner != IntPtr.Zero)
                    {
                        form.StartPosition = FormStartPosition.CenterParent;
                        // ShowDialog blocks until the Shown handler finishes, so result is
                        // assigned before it is returned.
                        form.ShowDialog(Helper.ToWindow(owner));
                    }
                    else
                    {
                        form.StartPosition = FormStartPosition.CenterScreen;
                        form.ShowDialog();
                    }
                    return result;
                };
                // Marshals onto the parent's UI thread when needed; with a null parent, show runs
                // on the current thread.
                return (parentWindow?.InvokeRequired ?? false) ? parentWindow.Invoke<T>(show) : show();
            }


            /// <summary>
            /// Each InvokeAction overload pads the unused generic slots with NoArg and funnels into
            /// the five-parameter form.
            /// </summary>
            string InvokeAction<T1>(string[] parameters, Action<T1> action) 
                => InvokeAction<T1, NoArg, NoArg, NoArg, NoArg>(parameters, (T1 p1, NoArg p2, NoArg p3, NoArg p4, NoArg p5) => action(p1));

            string InvokeAction<T1, T2>(string[] parameters, Action<T1, T2> action) 
                => InvokeAction<T1, T2, NoArg, NoArg, NoArg>(parameters, (T1 p1, T2 p2, NoArg p3, NoArg p4, NoArg p5) => action(p1, p2));

            string InvokeAction<T1, T2, T3>(string[] parameters, Action<T1, T2, T3> action) 
                => InvokeAction<T1, T2, T3, NoArg, NoArg>(parameters, (T1 p1, T2 p2, T3 p3, NoArg p4, NoArg p5) => action(p1, p2, p3));

            string InvokeAction<T1, T2, T3, T4>(string[] parameters, Action<T1, T2, T3, T4> action) 
                => InvokeAction<T1, T2, T3, T4, NoArg>(parameters, (T1 p1, T2 p2, T3 p3, T4 p4, NoArg p5) => action(p1, p2, p3, p4));

            /// <summary>
            /// The wrapped action returns null, so dbm yields a null string for actions.
            /// </summary>
            string InvokeAction<T1, T2, T3, T4, T5>(string[] parameters, Action<T1, T2, T3, T4, T5> action) 
                => dbm<T1, T2, T3, T4, T5>(parameters, (p1, p2, p3, p4, p5) => { action(p1, p2, p3, p4, p5); return null; });

            /// <summary>
            /// The zero- and one-parameter forms serialize the function's return value themselves.
            /// </summary>
            string InvokeFunction(string[] parameters, Func<object> function) 
                => dbm<NoArg, NoArg, NoArg, NoArg, NoArg>(parameters, (NoArg p1, NoArg p2, NoArg p3, NoArg p4, NoArg p5) => ConnectAPI.Serialize(function()));

            string InvokeFunction<T1>(string[] parameters, Func<T1, object> function) 
                => dbm<T1, NoArg, NoArg, NoArg, NoArg>(parameters, (T1 p1, NoArg p2, NoArg p3, NoArg p4, NoArg p5) => ConnectAPI.Serialize(function(p1)));

            /// <summary>
            /// The result is passed through unchanged, so dbm's string cast requires the delegate
            /// to return a string or null.
            /// </summary>
            string InvokeFunction<T1, T2>(string[] parameters, Func<T1, T2, object> function) 
                => dbm<T1, T2, NoArg, NoArg, NoArg>(parameters, (T1 p1, T2 p2, NoArg p3, NoArg p4, NoArg p5) => function(p1, p2));

            string InvokeFunction<T1, T2, T3>(string[] parameters, Func<T1, T2, T3, object> function) 
                => dbm<T1, T2, T3, NoArg, NoArg>(parameters, (T1 p1, T2 p2, T3 p3, NoArg p4, NoArg p5) => function(p1, p2, p3));

            string InvokeFunction<T1, T2, T3, T4>(string[] parameters, Func<T1, T2, T3, T4, object> function) 
                => dbm<T1, T2, T3, T4, NoArg>(parameters, (T1 p1, T2 p2, T3 p3, T4 p4, NoArg p5) => function(p1, p2, p3, p4));


            /// <summary>
            /// NoArg slots return default without reading the array, so padding never requires
            /// extra parameters.
            /// </summary>
            T GetParameter<T>(string[] parameters, int index)
            {
                if(typeof(T) == typeof(NoArg))
                    return default(T);

                // A real slot beyond the array throws InvalidParameters with code -103. For
                // example, a three-slot call with two parameters fails at index 2. Extra trailing
                // parameters are ignored.
                if(parameters.Length <= index)
                    throw new ConnectionException(ExceptionErrorType.InvalidParameters, -103, al.atn(-1783896401), null);

                return ConnectAPI.Deserialize<T>(parameters[index]);    
            }

            /// <summary>
            /// Arguments are evaluated left to right, so index 0 is deserialized first and the
            /// first missing index is the one reported.
            /// </summary>
            string dbm<T1, T2, T3, T4, T5>(string[] parameters, Func<T1, T2, T3, T4, T5, object> function)
                => (string)function(GetParameter<T1>(parameters, 0), GetParameter<T2>(parameters, 1), GetParameter<T3>(parameters, 2), GetParameter<T4>(parameters, 3), GetParameter<T5>(parameters, 4));

            /// <summary>
            /// Looks up a type by name in Connection's assembly and picks any constructor, public
            /// or not, whose parameters are exactly (DMSConnection, bool). It invokes that
            /// constructor with true.
            /// </summary>
            static Connection CreateConnection(DMSConnection contentConnection)
            {
                Type connectionType = typeof(Connection).Assembly.GetType(al.atn(-1783896435));
                // A missing type or constructor raises a plain Exception with a translated
                // message, which fails the dispatcher's constructor.
                if(connectionType is null)
                    throw new Exception(tr._(al.atn(-1783896321)));
                System.Reflection.ConstructorInfo constructor = connectionType.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .FirstOrDefault(candidate =>
                    {
                        System.Reflection.ParameterInfo[] parameters = candidate.GetParameters();
                        if(parameters.Length != 2)
                            return false;
                        if(parameters[0].ParameterType != typeof(DMSConnection))
                            return false;
                        if(parameters[1].ParameterType != typeof(bool))
                            return false;
                        return true;
                    });
                if(constructor is null)
                    throw new Exception(tr._(al.atn(-1783896259)));
                return (Connection)constructor.Invoke(new object[2]
                {
                    contentConnection,
                    true
                });
            }

            /// <summary>
            /// Produces one serialized string per value in the same order, matching the positional
            /// layout that receivers of SerializedParameters expect.
            /// </summary>
            string[] SerializeParameters(object[] values) 
                => values.Select(value => ConnectAPI.Serialize(value)).ToArray();

            /// <summary>
            /// Shared state for one connection id. Dispatchers() returns the live list itself, and
            /// the shown callers change it only while holding the sharedConnections lock.
            /// </summary>
            sealed class ConnectionEntry
            {
                /// <summary>
                /// Starts false and changes only through SetConnected; Dispose reads it to decide
                /// whether to disconnect.
                /// </summary>
                bool connected = false;

                readonly List<ConnectionDispatch> dispatchers = new();
                public ConnectionEntry()
                {
                }
                public bool IsConnected()
                {
                    return this.connected;
                }

                public void SetConnected(bool value)
                {
                    this.connected = value;
                }

                public List<ConnectionDispatch> Dispatchers()
                {
                    return this.dispatchers;
                }
            }

            /// <summary>
            /// Marker type for unused generic slots; GetParameter returns default(NoArg), which is
            /// null, for it.
            /// </summary>
            sealed class NoArg
            {
            }
        }
    }

/*
 * Tracks files checked out of DMS servers for local editing: it extracts items into a local
 * folder, opens them in an external program, uploads changed files and stops checkouts when the
 * app closes or a server disconnects. A CheckoutConnection per SystemConnection is created on
 * NewSession and disposed on SessionLost, and server lock-change notifications create, stop or
 * mark remote checkouts. Edited files are registered in the checkouts dictionary through
 * CheckoutUpdated. A one-shot timer and window activation then drive Checkin, which calls
 * UploadChanges to compare write times and upload through CheckoutUploadFile. CloseCheckouts,
 * PrepareClose and connection_Disconnecting upload pending changes first and then ask which
 * checkouts to stop, and many entry points marshal onto the shared ThreadDispatcher before
 * touching the dictionaries.
 */
namespace TorroNix
{

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using MelnoTec.Common;
    using MelnoTec.Common.WPF.Models;
    using MelnoTec.DMS;
    using MelnoTec.DMS.ClientPlugin.API;
    using MelnoTec.DMS.Connection.Types;
    using MelnoTec.DMS.Connection;
    using MelnoTec.SME.GUI.Progress;
    using TorroNix.SystemItems;
    using TorroNix.Views;
    using static TorroNix.MainActions;
    using SimpleTaskButtonInfos = TorroNix.Models.SimpleTaskButtonInfos;
    using SimpleTaskInfoButton = TorroNix.Models.SimpleTaskInfoButton;


    /// <summary>
    /// statische Klasse zum Verwalten von DMS-Downloads und Uploads
    /// </summary>
    static class CheckoutManager
    {

        #region Variablen

        /// <summary>
        /// Enthält alle aktuell beobachteten Checkouts
        /// </summary>
        static Dictionary<Checkout, System.IO.FileStream> checkouts = new Dictionary<Checkout, FileStream>();

        /// <summary>
        /// Timer für den automatischen Upload von Daten
        /// </summary>
        static System.Timers.Timer updateTimer;

        /// <summary>
        /// Verbindungen für alle offenen DMS-Server
        /// </summary>
        static Dictionary<SystemConnection, CheckoutConnection> connections = new Dictionary<SystemConnection, CheckoutConnection>();

        /// <summary>
        /// für die Überprüfung, ob sich das Fenster im falschen Thread befindet
        /// </summary>
        static MelnoTec.Common.ThreadDispatcher dispatcher = new MelnoTec.Common.ThreadDispatcher("CheckoutManager");

        /// <summary>
        /// Lokale Dateien, die beim Öffnen angelegt werden müssen.
        /// Diese werden beim Close aus der DMS_Browser_Data gelöscht.
        /// </summary>
        static List<string> tempFiles = new List<string>();

        /// <summary>
        /// Path wo die ausgecheckten Daten liegen werden
        /// </summary>
        static string checkoutPath = null;

        /// <summary>
        /// Optionen für das Auschecken eines Items
        /// </summary>
        [Flags]
        private enum CheckoutFlags
        {
            /// <summary>
            /// No option set: CreateItemCheckout passes this, so the file is only extracted and its
            /// path is reported, without opening it and without marking it as from this session.
            /// </summary>
            None = 0,
            /// <summary>
            /// Copied into Checkout.FromThisSession by DoItemCheckoutWOpen; DocumentClosed only
            /// acts on checkouts with this mark.
            /// </summary>
            FromThisSession = 1,
            /// <summary>
            /// Makes DoItemCheckoutWOpen launch the external editor through DoExternalCheckoutEdit
            /// instead of showing the info message.
            /// </summary>
            Open = 2,
            /// <summary>
            /// Skips the shell verb lookup in DoExternalCheckoutEdit and goes straight to the
            /// Windows "Open with" dialog.
            /// </summary>
            OpenAs = 4
        }

        /// <summary>
        /// Geänderte Datei, die hochgeladen werden soll
        /// </summary>
        private struct PendingUpload
        {
            /// <summary>
            /// The checkout whose Id and connection CheckoutUploadFile uses for the upload.
            /// </summary>
            public Checkout Checkout;
            /// <summary>
            /// Read stream taken out of the checkouts dictionary; from then on the upload job owns
            /// it and CheckoutUploadFile closes it.
            /// </summary>
            public FileStream Stream;
            /// <summary>
            /// Snapshot taken before the upload; its Length weights this file's share of the
            /// progress bar.
            /// </summary>
            public FileInfo Info;
        }

        #endregion

        #region private Methoden

        /// <summary>
        /// static Constructor
        /// </summary>
        static CheckoutManager()
        {
            // Erstellen des Update-Timers
            updateTimer = new System.Timers.Timer();
            // Interval of 2000 ms; with AutoReset false each Enabled = true arms exactly one more
            // Checkin attempt, so the timer only keeps firing while Checkin or CheckoutUpdated
            // re-enable it.
            updateTimer.Interval = 2000;
            // Elapsed runs on a thread-pool thread, which is why Checkin starts by marshalling
            // itself onto the dispatcher.
            updateTimer.Elapsed += (s, e) => Checkin();
            updateTimer.AutoReset = false;

            // Server roots added later get the same four handlers as the connections that already
            // exist, and the handlers are removed again when the root goes away, so a removed
            // server stops feeding sessions and notifications into this class.
            SystemConnection.RootItemAdded += (a, b) =>
            {
                b.Data.Connection.NewSession += Connection_NewSession;
                b.Data.Connection.SessionLost += Connection_SessionLost;
                b.Data.Connection.ItemNotifications += ConnectionItemNotifications;
                b.Data.Connection.Disconnecting += connection_Disconnecting;
            };
            SystemConnection.RootItemRemoved += (a, b) =>
            {
                b.Data.Connection.NewSession -= Connection_NewSession;
                b.Data.Connection.SessionLost -= Connection_SessionLost;
                b.Data.Connection.ItemNotifications -= ConnectionItemNotifications;
                b.Data.Connection.Disconnecting -= connection_Disconnecting;
            };

            // Events der Verbindung auslösen
            foreach (SystemConnection conn in SystemConnection.Connections)
            {
                // Connections that exist before this class is first touched are hooked here;
                // Initialize exists so this happens at a known point during startup.
                conn.NewSession += Connection_NewSession;
                conn.SessionLost += Connection_SessionLost;
                conn.ItemNotifications += ConnectionItemNotifications;
                conn.Disconnecting += connection_Disconnecting;
            }
        }

        /// <summary>
        /// Owner for dialogs and messages: the DMS window if one is open, otherwise the application
        /// window; either may be null, and callers then fall back to a standalone dialog.
        /// </summary>
        public static IParentWindow ParentWindow
        {
            get
            {
                // The null-conditional on GetDMSWindow() lets a missing DMS window fall through to
                // the application window instead of throwing.
                IParentWindow pwin = Singleton<WindowManager, WindowManager>.Instance.GetDMSWindow()?.Window;
                if (pwin == null)
                    pwin = Singleton<WindowManager, WindowManager>.Instance.GetAppWindow();
                return pwin;
            }
        }

        /// <summary>
        /// Initialisiert die statische Klasse. Hat den Nebeneffekt, dass der statische Konstruktor aufgerufen wird.
        /// </summary>
        public static void Initialize()
        {
            // Reading the static field forces the static constructor to run before anything else,
            // so event subscriptions exist even if no other member is used.
            updateTimer.ToString(); // hack, damit der statische Konstruktor aufgerufen wird
        }

        /// <summary>
        /// Werden aufgerufen wenn Connection hergestellt ist.
        /// Bzw sich geaendert hat (nachtraglich im Login dialog serverAdded)
        /// </summary>
        public static void Reload(SystemConnection conn)
        {
            // Reload may be called from a login dialog on another thread; it re-queues itself on
            // the dispatcher and returns at once, so the reload happens later, not before the
            // caller continues.
            if (Dispatcher.InvokeRequired)
            {
                Dispatcher.BeginInvoke(new Action(() => Reload(conn)));
                return;
            }

            // Connections without an active session have no CheckoutConnection yet; they are
            // silently ignored here.
            if (!connections.ContainsKey(conn))
                return;

            connections[conn].Reload();
        }

        /// <summary>
        /// Wird aufgerufen, wenn die Verbindung zum DMS-Server getrennt werden soll. Prüft auf offene Sessions.
        /// </summary>
        private static void connection_Disconnecting(object sender, CancelEventArgs e)
        {
            // Handler for SystemConnection.Disconnecting: setting e.Cancel keeps the connection
            // open when the user cancels the dialog.
            SystemConnection conn = sender as SystemConnection;
            if (conn == null) return;
            if (!connections.ContainsKey(conn)) return;
            // alle aktuellen Checkouts prüfen
            UploadChanges();
            List<CheckoutInfoEntry> cs = new List<CheckoutInfoEntry>();

            // Groups are listed as one entry each; checkouts already shown in PrepareClose carry
            // IgnoreOnDisconnect and are left out, so the user is not asked twice during shutdown.
            foreach (CheckoutInfoEntry group in connections[conn].CheckoutGroups.Values
                .Where(r => !r.IgnoreOnDisconnect && r.CanStop)
                .Select(r => new CheckoutInfoEntry(r)))
            {
                cs.Add(group);
            }

            // Only ungrouped checkouts are added here because grouped ones are already represented
            // by their group entry above.
            foreach (CheckoutInfoEntry checkout in connections[conn].Checkouts.Values
                .Where(r => !r.IgnoreOnDisconnect && r.CanStop && String.IsNullOrEmpty(r.GroupId))
                .Select(r => new CheckoutInfoEntry(r)))
            {
                cs.Add(checkout);
            }

            // Nothing stoppable means nothing to ask; the disconnect proceeds without a dialog.
            if (cs.Count == 0)
                return;

            CheckoutSelectionDlg dlg = new CheckoutSelectionDlg();
            IParentWindow pwin = Singleton<WindowManager, WindowManager>.Instance.GetAppWindow();
            dlg.AddCheckouts(cs);
            bool? ret;
            // Dialog owner is tried in the order application window, then ParentWindow, then a
            // standalone window shown in the taskbar.
            if (pwin != null)
                ret = pwin.HostDialog(dlg);
            else if (ParentWindow != null)
                ret = ParentWindow.HostDialog(dlg);
            else
            {
                dlg.ShowInTaskbar = true; // Sollte es null verweise geben, setzten wir das Ding in die Taskleiste
                ret = dlg.ShowDialog();
            }
            // A closed or cancelled dialog (null or false) vetoes the disconnect; no checkout is
            // stopped.
            if (ret == null || ret == false)
            {
                e.Cancel = true;

                return;
            }

            // ToArray takes a snapshot because Stop may change the collections behind the dialog's
            // list.
            foreach (CheckoutInfoEntry checkout in dlg.Checkouts.ToArray())
            {
                // The flag is reset for every listed entry, checked or not, so a later disconnect
                // asks about the remaining ones again; only checked entries are stopped, with
                // false as the second argument.
                checkout.Checkouts[0].IgnoreOnDisconnect = false;
                if (checkout.Checked)
                {
                    checkout.Checkouts[0].Stop(ParentWindow, false);
                }
            }
        }

        /// <summary>
        /// alle Download- und Uploadvorgänge überprüfen auf Daten für den Server
        /// </summary>
        /// <param name="pwin"></param>
        /// <returns></returns>
        public static bool PrepareClose(IParentWindow pwin)
        {
            // Called before the application closes; returns false only when the user cancels the
            // dialog, true when nothing is open or the user confirmed.
            Logging.WriteDebug("Überprüfe Checkouts");
            UploadChanges();
            List<CheckoutInfoEntry> cs = new List<CheckoutInfoEntry>();

            // alle aktuell verbundenen Server
            foreach (var kvPair in connections.Where(kv => kv.Key.Connected))
            {
                // alle Checkout-Gruppen
                foreach (CheckoutInfoEntry group in kvPair.Value.CheckoutGroups.Values
                                                       .Where(a => a.CanStop)
                                                       .Select(a => new CheckoutInfoEntry(a)))
                {
                    cs.Add(group);
                }

                // einzelne Checkouts
                foreach (CheckoutInfoEntry checkout in kvPair.Value.Checkouts.Values
                                                       .Where(a => a.CanStop && String.IsNullOrEmpty(a.GroupId))
                                                       .Select(a => new CheckoutInfoEntry(a)))
                {
                    cs.Add(checkout);
                }
            }

            // With no stoppable groups or checkouts the close may go on without asking.
            if (cs.Count == 0)
                return true;

            // dialog öffnen, nachfragen wegen Close
            Logging.WriteDebug("Es sind noch Checkouts vorhanden. Dialog öffnen.");
            CheckoutSelectionDlg dlg = new CheckoutSelectionDlg();
            dlg.AddCheckouts(cs);
            bool? ret;
            if (pwin != null)
                ret = pwin.HostDialog(dlg);
            else if (ParentWindow != null)
                ret = ParentWindow.HostDialog(dlg);
            else
            {
                dlg.ShowInTaskbar = true; // Sollte es null verweise geben, setzten wir das Ding in die Taskleiste
                ret = dlg.ShowDialog();
            }
            Logging.WriteDebug("CheckoutSelectionDlg - Rückgabe: " + (ret.ToString()) + " Wurde abgefragt im Checkoutmanager");
            if (ret == null || ret == false)
            {

                return false;
            }

            // Every listed entry is marked IgnoreOnDisconnect so the Disconnecting handler that
            // runs during shutdown skips them; checked entries are stopped here with the caller's
            // window as owner.
            foreach (CheckoutInfoEntry checkout in dlg.Checkouts)
            {
                checkout.Checkouts[0].IgnoreOnDisconnect = true;
                if (checkout.Checked)
                {
                    checkout.Checkouts[0].Stop(pwin, false);
                }
            }

            return true;
        }

        /// <summary>
        /// Überwachung für Arbeits-Dateien einrichten.
        /// </summary>
        public static void Connection_NewSession(object sender, EventArgs args)
        {
            // Session events can arrive on a connection thread; the handler re-raises itself on
            // the dispatcher so the connections dictionary is only changed there.
            if (Dispatcher.InvokeRequired)
            {
                Dispatcher.BeginInvoke(new EventHandler(Connection_NewSession), sender, args);
                return;
            }

            SystemConnection conn = sender as SystemConnection;
            if (conn == null)
                return;

            // A new session replaces any earlier CheckoutConnection for the same server; the old
            // one is disposed first so its resources are released before the new one is created.
            if (connections.ContainsKey(conn))
            {
                connections[conn].Dispose();
                connections.Remove(conn);
            }

            CheckoutConnection checkoutConn = new CheckoutConnection(conn);
            connections.Add(conn, checkoutConn);
        }

        /// <summary>
        /// Beobachtung der Arbeits-Dateien beenden, da Connection weg ist.
        /// siehe class Checkout :: Stop()
        /// </summary>
        public static void Connection_SessionLost(object sender, MelnoTec.DMS.Connection.SessionLostEventArgs args)
        {
            // Marshalled like NewSession, because this also edits the connections dictionary.
            if (Dispatcher.InvokeRequired)
            {
                Dispatcher.BeginInvoke(new EventHandler<MelnoTec.DMS.Connection.SessionLostEventArgs>(Connection_SessionLost), sender, args);
                return;
            }

            SystemConnection conn = sender as SystemConnection;
            if (conn == null)
                return;

            // Disposing and removing the entry makes FindCheckout return null for this server
            // until a new session arrives.
            if (connections.ContainsKey(conn))
            {
                connections[conn].Dispose();
                connections.Remove(conn);
            }

            // Arbeitende Verbindungen im Explorer enfernen
            conn.CheckoutsRootItem.OnStructureChanged();
        }

        /// <summary>
        /// Alle Checkout-Verbindungen schließen
        /// </summary>
        public static void DoClose()
        {
            // Called from a non-dispatcher thread it queues itself and then waits a bounded time
            // for the dispatcher to finish before returning.
            if (Dispatcher.InvokeRequired)
            {
                Dispatcher.BeginInvoke(new Action(DoClose));
                Dispatcher.WaitForFinish(1000);
                return;
            }

            // ToArray makes a copy so entries can be removed from the dictionary while iterating;
            // any exception is only logged so shutdown continues.
            try
            {
                // Checkouts nacheinander löschen.
                if (connections != null)
                    foreach (KeyValuePair<SystemConnection, CheckoutConnection> kvPair in connections.ToArray())
                    {
                        if (kvPair.Value != null)
                            kvPair.Value.Dispose();
                        connections.Remove(kvPair.Key);
                    }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }


        /// <summary>
        /// Ausgecheckte Datei geändert
        /// </summary>
        public static void ConnectionItemNotifications(object sender, DMSItemNotificationEventArgs args)
        {
            // Only lock-change notifications about the current server user with a lock type other
            // than None or FullLock are of interest; the filter runs on the calling thread so
            // unrelated batches are dropped without a dispatcher round trip.
            SystemConnection conn = sender as SystemConnection;
            if (conn == null)
                return;

            if (!connections.ContainsKey(conn))
                return;

            var notis = args.Notifications.Where(a =>
                a.Type == DMSItemNotification.NotificationType.LockChanged
                && conn.ServerUserId.Equals(a["UserId"], StringComparison.InvariantCultureIgnoreCase)
                && a["LockType"] != LockType.None.ToString()
                && a["LockType"] != LockType.FullLock.ToString()
            ).ToArray();
            if (notis.Length == 0)
                return;

            // After the filter the whole event is re-raised on the dispatcher, where the same
            // filter runs again before handling.
            if (Dispatcher.InvokeRequired)
            {
                Dispatcher.BeginInvoke(new EventHandler<DMSItemNotificationEventArgs>(ConnectionItemNotifications), sender, args);
                return;
            }

            // Entries for all affected items are fetched in one call, with duplicate item ids
            // removed; if the call fails entries stays null and every notification is then handled
            // as if the server lock were gone.
            FileSystemEntry[] entries = null;
            try
            {
                entries = conn.GetEntries(notis.Select(a => a.ItemId).Distinct().ToArray());
            }
            catch
            {
                // eigentlich egal, wir versuchen es erstmal ohne lock
            }


            // Each notification is matched to its entry by item id; a missing entry is passed as
            // null.
            foreach (var noti in notis)
                HandleNotification(conn, entries?.FirstOrDefault(a => a.Id == noti.ItemId), noti);
        }

        /// <summary>
        /// Decides per lock notification whether a remote checkout appears or disappears, whether a
        /// local checkout ended, or whether a lock held by this machine needs a new local checkout.
        /// </summary>
        private static void HandleNotification(SystemConnection conn, MelnoTec.DMS.Connection.Types.FileSystemEntry entry, DMSItemNotification noti)
        {
            // The CheckoutConnection is locked for the whole decision so CreateCheckout, which
            // takes the same lock, cannot add a checkout for the same item meanwhile.
            CheckoutConnection connection = connections[conn];
            lock (connection)
            {
                // Benachrichtigung von anderem Client
                if (TorroNix.Properties.Settings.Default.MachineId.Equals(noti["LockId"], StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    // wenn es einen remote checkout gibt
                    if (connection.RemoteCheckouts.Any(a => a.Id == noti.ItemId))
                    {
                        // der Lock wurde beim Server entfernt
                        if (entry == null || entry.Lock == null || (entry.Lock.Flags & LockFlag.Active) == 0)
                        {
                            BaseItem found = connection.RemoteCheckouts.First(a => a.Id == noti.ItemId);
                            connection.RemoteCheckouts.Remove(found);

                            // aktuelle Ansicht refreshen
                            conn.CheckoutsRootItem.OnStructureChanged();

                            return;
                        }
                    }
                    // wenn es noch keinen remote checkout gibt
                    else if (entry != null && entry.Lock != null &&
                        (entry.Lock.Flags & LockFlag.Active) != 0 && (entry.Lock.Flags & LockFlag.Exclusive) != 0 &&
                        TorroNix.Properties.Settings.Default.MachineId.Equals(entry.Lock.LockId, StringComparison.InvariantCultureIgnoreCase) == false)
                    {
                        FileSystemEntryItem item = conn.GetItem(noti.ItemId) as FileSystemEntryItem;
                        if (item == null)
                            return;
                        connection.RemoteCheckouts.Add(item);

                        conn.CheckoutsRootItem.OnStructureChanged();
                        return;
                    }
                }

                // The item is checked out locally by this client.
                if (connection.Checkouts.ContainsKey(noti.ItemId))
                {
                    Checkout c = connection.Checkouts[noti.ItemId];
                    // kein lock gesetzt
                    if (entry == null || entry.Lock == null || (entry.Lock.Flags & LockFlag.Active) == 0)
                    {
                        // Locking checkouts keeps this removal from overlapping Checkin or
                        // CloseCheckouts, which hold the same lock while uploading.
                        lock (checkouts)
                        {
                            // Dann ist gerade die Session zu Ende gegangen.
                            if (c.IsInConfig == true)
                                Message.Warning(CheckoutManager.ParentWindow, tr._("Die Datei '{0}' ist nicht mehr ausgecheckt.", Helper.DetectSpecialPath(c.LocalFile)));
                            c.Stop(CheckoutManager.ParentWindow, true);

                            // FileStream und Checkout remooven
                            if (checkouts.ContainsKey(c))
                            {
                                checkouts.Remove(c);
                            }
                            return;
                        }
                    }
                    // wenn lock noch gesetzt ist, keine Benachrichtigung senden, da lediglich eine Änderung des Eigentuemers erfolgt ist
                    else
                        return;
                }
                else if (entry != null && entry.Lock != null &&
                (entry.Lock.Flags & LockFlag.Active) != 0 && (entry.Lock.Flags & LockFlag.Exclusive) != 0 &&
                TorroNix.Properties.Settings.Default.MachineId.Equals(entry.Lock.LockId, StringComparison.InvariantCultureIgnoreCase))
                {
                    FileSystemEntryItem item = conn.GetItem(noti.ItemId) as FileSystemEntryItem;
                    if (item == null)
                        return;
                    // When the lock belongs to a group that is not known yet, the group is created
                    // before the checkout; the new objects are not kept in a variable here, the
                    // constructors receive the connection.
                    if (String.IsNullOrEmpty(entry.Lock.LockGroup) == false && connection.CheckoutGroups.ContainsKey(entry.Lock.LockGroup) == false)
                    {
                        // neue Checkout-Gruppe erzeugen
                        new CheckoutGroup(connection, entry.Lock.LockGroup);
                    }
                    new Checkout(connection, entry.Id, item);
                }
            }
        }

        /// <summary>
        /// Waits until the checkouts lock is free: it retries TryEnter every 100 ms and releases
        /// the lock right after getting it, so it only proves availability; it returns false when
        /// the progress dialog is cancelled.
        /// </summary>
        private static bool tryEnter(IProgressStatus p)
        {
            do
            {
                if (Monitor.TryEnter(checkouts, 100))
                {
                    try
                    {
                        return true;
                    }
                    finally
                    {
                        Monitor.Exit(checkouts);
                    }
                }
            } while (p.Cancel == false);

            return false;
        }

        /// <summary>
        /// Lädt geänderte Dateien der beobachteten Checkouts hoch
        /// </summary>
        private static void Checkin()
        {
            // Timer and thread-pool callers end up here; the actual work always runs on the
            // dispatcher.
            if (Dispatcher.InvokeRequired)
            {
                Dispatcher.BeginInvoke(new Action(Checkin));
                return;
            }

            lock (checkouts)
            {
                // No registered files means the timer is not re-armed, so checking stops until
                // CheckoutUpdated registers a file again.
                if (checkouts.Count == 0)
                    return;
            }

            // Uploads wait while the app is not in the foreground or background jobs run; the
            // timer is re-armed to retry 2000 ms later.
            if (!Helper.ApplicationIsActivated() || ProgressWrapper.HasRunningBackgroundJobs)
            {
                updateTimer.Enabled = true;
                return;
            }

            lock (checkouts)
            {
                // Entries left after UploadChanges are files that could not be opened or inspected
                // yet; the timer is re-armed so they are tried again.
                UploadChanges();
                if (checkouts.Count > 0)
                    updateTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Prüft alle beobachteten Checkouts auf Änderungen und lädt geänderte Dateien hoch
        /// </summary>
        private static void UploadChanges()
        {
            // Works in four passes: open read streams, compare write times, upload changed files,
            // then close whatever streams are still held; the key list is copied because entries
            // are removed during the passes.
            List<Checkout> pending = new List<Checkout>(checkouts.Keys);
            foreach (Checkout checkout in pending)
            {
                FileStream stream = checkouts[checkout];
                // A null value means the file is registered but not opened; an open failure, for
                // example while an editor still writes it, skips the file and it is retried on the
                // next run.
                if (stream == null)
                {
                    try
                    {
                        // FileShare.Read lets other readers in but blocks writers, so the content
                        // cannot change while it waits for the upload.
                        stream = new FileStream(checkout.LocalFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    catch
                    {
                        continue;
                    }
                }
                checkouts[checkout] = stream;
            }

            List<PendingUpload> uploads = new List<PendingUpload>();
            double totalSize = 0;
            foreach (Checkout checkout in pending)
            {
                // Only files with an open stream continue; files that failed to open stay
                // registered with null.
                if (checkouts[checkout] != null)
                {
                    FileInfo info;
                    try
                    {
                        // Refreshing the item's server information first; any failure here skips
                        // the file and its stream is closed in the last pass.
                        FileItem fileItem = checkout.Item as FileItem;
                        if (fileItem != null)
                        {
                            if (!fileItem.HasInfo)
                                fileItem.UpdateInfo(false);
                            // The property is read only so that its getter runs; the value is
                            // discarded.
                            _ = fileItem.DataInfo;
                        }
                        else
                            checkout.Parent.Connection.GetFile(checkout.Id);
                        info = new FileInfo(checkout.LocalFile);
                    }
                    catch
                    {
                        continue;
                    }

                    // LastUpdate is the write time stored after the last successful upload or
                    // extraction; equal times mean nothing to send, so the stream is closed and
                    // the file is no longer observed.
                    if (info.LastWriteTime == checkout.LastUpdate)
                    {
                        checkouts[checkout].Close();
                        checkouts.Remove(checkout);
                    }
                    else
                    {
                        // Changed files move out of the dictionary together with their stream,
                        // which the upload job now owns and CheckoutUploadFile closes.
                        uploads.Add(new PendingUpload() { Checkout = checkout, Stream = checkouts[checkout], Info = info });
                        totalSize += info.Length;
                        checkouts.Remove(checkout);
                    }
                }
            }

            // Each upload gets a slice of 0–100 % proportional to its size: with files of 300 and
            // 100 bytes totalSize is 400, so the first runs over 0–75 and the second over 75–100.
            Action<IProgressParentWindow> job = p =>
            {
                double done = 0;
                foreach (PendingUpload upload in uploads)
                {
                    double start = done / totalSize;
                    double end = start + upload.Info.Length / totalSize;
                    done += upload.Info.Length;
                    using (IProgressStatusRange range = p.Progress.GetProgressRange(start * 100.0, end * 100.0, tr._("Lade '{0}' hoch...", upload.Checkout.Item.Name)))
                    {
                        // rethrow is false, so an upload failure is reported inside
                        // CheckoutUploadFile and the loop goes on with the next file.
                        CheckoutUploadFile(p, range, upload.Checkout.Parent.Connection, upload.Checkout.Id, upload.Stream, false);
                    }
                }
            };

            if (uploads.Count > 0)
            {
                IParentWindow pwin = Singleton<WindowManager, WindowManager>.Instance.GetAppWindow();
                // The job is started on the application window's thread when that window needs
                // invoking; there it runs asynchronously, so the method can return before the
                // uploads finish.
                if (pwin != null && pwin.InvokeRequired)
                    pwin.InvokeAsync(() => ProgressWrapper.RunJob(pwin, tr._("Überprüfe auf Änderungen..."), job, ProgressWindow.Options.OperationIsNotUndoable));
                else
                    ProgressWrapper.RunJob(pwin, tr._("Überprüfe auf Änderungen..."), job, ProgressWindow.Options.OperationIsNotUndoable);
            }

            // Remaining streams, including those whose info check failed, are closed and set back
            // to null so the files stay registered without holding a file handle.
            foreach (Checkout checkout in pending)
            {
                if (checkouts.ContainsKey(checkout) && checkouts[checkout] != null)
                {
                    checkouts[checkout].Close();
                    checkouts[checkout] = null;
                }
            }
        }

        #endregion

        #region öffentliche Methoden

        /// <summary>
        /// Closes checkouts after they were checked in or came out of date
        /// </summary>
        /// <param name="closecheckouts"></param>
        public static void CloseCheckouts(IParentWindow pwin, Checkout[] closecheckouts)
        {
            // The checkouts lock must be held for the whole close; if it stays busy for 100 ms a
            // progress dialog waits through tryEnter, and aborting that dialog returns without
            // closing anything.
            while (Monitor.TryEnter(checkouts, 100) == false)
            {
                if (ProgressWrapper.RunJob(pwin, tr._("Organisiere Datei-Archivierung"), p => tryEnter(p.Progress), ProgressWindow.Options.UseAnims | ProgressWindow.Options.OperationIsNotUndoable)
                    == false) // Operation aborted
                    return;
            }
            try
            {
                // Pending changes are uploaded first so unchanged files can be stopped directly
                // below.
                UploadChanges();
                List<Checkout> actuallyClosedCheckouts = new List<Checkout>();
                bool doClosedFromRecursion = false;
                Dictionary<Checkout, Exception> exceptions = new Dictionary<Checkout, Exception>();
                List<Checkout> waitingCheckouts = new List<Checkout>();

                // get referenced checkouts
                HashSet<Checkout> checkoutQueue = new HashSet<Checkout>();
                // A checkout in a group pulls in every member of that group; the HashSet keeps
                // each checkout once even when several members of one group are passed.
                foreach (Checkout checkout in closecheckouts)
                {
                    if (String.IsNullOrEmpty(checkout.GroupId) == false)
                    {
                        foreach (Checkout check in checkout.Parent.Checkouts.Values.Where(a => a.GroupId == checkout.GroupId))
                        {
                            checkoutQueue.Add(check);
                        }
                    }
                    else
                    {
                        checkoutQueue.Add(checkout);
                    }
                }

                foreach (Checkout checkout in checkoutQueue)
                {
                    // Files still held by another process are deferred to the release prompt
                    // further down.
                    if (checkout.WaitsForFileRelease)
                        waitingCheckouts.Add(checkout);
                    // Falls datei noch geöffnet ist, die DateiStream-Referenz verwenden
                    else if (checkouts.ContainsKey(checkout))
                    {
                        try
                        {
                            ProgressWrapper.RunJob(pwin, tr._("Überprüfe auf Änderungen..."), p =>
                            {
                                CheckoutUploadFile(p, p.Progress, checkout.Parent.Connection, checkout.Id, checkouts[checkout], true);
                            }, ProgressWindow.Options.OperationIsNotUndoable);
                        }
                        catch (Exception ex)
                        {
                            exceptions[checkout] = ex;
                            continue;
                        }
                        finally
                        {
                            checkouts.Remove(checkout);
                        }
                        actuallyClosedCheckouts.Add(checkout);
                    }
                    // wenn nicht bearbeitet -> ignorieren
                    else if (checkout.HasChanges == true)
                    {
                        FileStream fstream;
                        try
                        {
                            fstream = new FileStream(checkout.LocalFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                            ProgressWrapper.RunJob(pwin, tr._("Überprüfe auf Änderungen..."), p =>
                            {
                                CheckoutUploadFile(p, p.Progress, checkout.Parent.Connection, checkout.Id, fstream, true);
                            }, ProgressWindow.Options.OperationIsNotUndoable);
                        }
                        catch (Exception ex)
                        {
                            // ContainerException is unwrapped so the prompt shows and tests the
                            // inner exception.
                            if (ex is ContainerException)
                                ex = ex.InnerException;
                            exceptions[checkout] = ex;
                            continue;
                        }
                        actuallyClosedCheckouts.Add(checkout);
                    }
                    else
                    {
                        actuallyClosedCheckouts.Add(checkout);
                    }
                }

                doClosedFromRecursion = false;
                // Each failed upload is asked about in turn; the first remaining entry is taken
                // and removed before the prompt.
                while (exceptions.Count > 0)
                {
                    Checkout checkout = exceptions.First().Key;
                    Exception e = exceptions.First().Value;
                    doClosedFromRecursion = String.IsNullOrEmpty(checkout.GroupId) == false;
                    exceptions.Remove(checkout);

                    SimpleTaskResult result = SimpleTaskResult.Abort;
                    bool removeAll = false;
                    Action<IParentWindow> doIt = pw =>
                    {
                        MelnoTec.Common.WPF.Models.SimpleTaskDialogModel data = new MelnoTec.Common.WPF.Models.SimpleTaskDialogModel(tr._("Datei nicht überschreiben können"));
                        data.CheckBoxChecked = false;
                        string msg = null;
                        // A LockIsNotReleased error from the server means another program still
                        // uses the file and gets its own message.
                        if (e is DMSException && ((DMSException)e).Type == RequestResultType.LockIsNotReleased)
                            msg = tr._("Die Datei '{0}' konnte nicht aktualisiert werden, da sie noch aus einer anderen Anwendung heraus verwendet wird.", checkout.Item.Name);
                        else
                            msg = tr._("Die Datei '{0}' konnte nicht aktualisiert werden. Es ist ein Fehler aufgetreten. Fehlermeldung: {1}", checkout.Item.Name, e.Message);
                        data.AddControl(new MelnoTec.Common.WPF.Models.SimpleTaskLabel() { Text = msg, Description = tr._("Checkin durchführen") });

                        var resultFirst = doClosedFromRecursion ? tr._("Wähle Aktion für alle (übrigen) referenzierten Dateien.") : tr._("Wähle, was mit der Referenz-Datei geschehen soll.");
                        data.AddControl(new SimpleTaskInfoButton() { Text = resultFirst, Description = tr._("Datei durch manuelles Speichern erhalten und den Checkout existent lassen. Erst beim Schließen der Anwendung erscheint dieser Dialog erneut."), Infos = GenCheckoutHtml(checkout), Result = SimpleTaskResult.StopCheckout });
                        data.AddControl(new SimpleTaskButton() { Text = tr._("Datei speichern"), Description = tr._("Eine erneute Möglichkeit versuchen. Warten Sie einen Augenblick, bis die Datei als frei zum Schreiben gekennzeichnet ist."), Result = SimpleTaskResult.Continue });

                        // The checkbox text counts the failures still waiting after this one; with
                        // 1 more left it uses the singular form.
                        if (exceptions.Count > 0)
                        {
                            data.CheckBoxText = tr.P_("{0} referenzierte Datei.", "{0} referenzierte Dateien.", exceptions.Count, exceptions.Count);
                            data.CheckBoxVisible = true;
                        }
                        else
                        {
                            data.CheckBoxVisible = false;
                        }

                        MelnoTec.Common.WPF.SimpleTaskDialog dialog = new MelnoTec.Common.WPF.SimpleTaskDialog() { DataContext = data };
                        // A null window shows the dialog standalone in the taskbar, which is the
                        // path taken when no marshalling to pwin is needed.
                        if (pw == null)
                        {
                            dialog.ShowInTaskbar = true; // nur wenn kein pwin übergeben wurde, dann hat man zumindenst schonmal zugriff 
                            dialog.ShowDialog();
                        }
                        else
                            pw.HostDialog(dialog);

                        result = data.Result;
                        removeAll = data.CheckBoxChecked;
                    };
                    if (pwin != null && pwin.InvokeRequired)
                        pwin.Invoke(new Action(() => doIt(pwin)));
                    else
                        doIt(null);

                    // Continue closes this checkout anyway; with the checkbox ticked all remaining
                    // failed checkouts are closed too and the loop ends.
                    if (result == SimpleTaskResult.Continue)
                    {
                        actuallyClosedCheckouts.Add(checkout);
                        if (removeAll == false)
                            continue;
                        actuallyClosedCheckouts.AddRange(exceptions.Keys);
                        exceptions.Clear();
                        break;
                    }
                    // StopCheckout keeps the checkout open; for a grouped checkout the whole group
                    // is also removed from the failed, waiting and close lists.
                    if (result == SimpleTaskResult.StopCheckout)
                    {
                        if (doClosedFromRecursion == true)
                        {
                            foreach (Checkout check in exceptions.Keys.Where(a => a.GroupId == checkout.GroupId).ToArray())
                                exceptions.Remove(check);
                            waitingCheckouts.RemoveAll(w => w.GroupId == checkout.GroupId);
                            actuallyClosedCheckouts.RemoveAll(w => w.GroupId == checkout.GroupId);
                        }
                        if (removeAll == false)
                            continue;
                        // With the checkbox ticked every group of the remaining failures is
                        // dropped from the close list as well, and the prompt loop ends.
                        foreach (Checkout check in exceptions.Keys.Where(a => String.IsNullOrEmpty(a.GroupId) == false))
                            actuallyClosedCheckouts.RemoveAll(w => w.GroupId == check.GroupId);
                        exceptions.Clear();
                        break;
                    }

                    // dann abbrechen
                    return;
                }


                // Files need to be released
                while (waitingCheckouts.Count > 0)
                {
                    Checkout checkout = waitingCheckouts[0];
                    doClosedFromRecursion = String.IsNullOrEmpty(checkout.GroupId) == false;
                    waitingCheckouts.RemoveAt(0);

                    SimpleTaskResult result = SimpleTaskResult.Abort;
                    bool removeAll = false;
                    Action<IParentWindow> doIt = pw =>
                    {
                        MelnoTec.Common.WPF.Models.SimpleTaskDialogModel data = new MelnoTec.Common.WPF.Models.SimpleTaskDialogModel(tr._("Datei nicht überschreiben können"));
                        data.CheckBoxChecked = false;

                        data.AddControl(new MelnoTec.Common.WPF.Models.SimpleTaskLabel() { Text = tr._("Die Datei '{0}' konnte nicht überschrieben werden, da sie in keinem anderen Programm als DMS Manager genutzt wird. Bitte schließen Sie jegliche Anwendung Datei.", checkout.Item.Name), Description = tr._("Checkin durchführen") });

                        var resultFirst = doClosedFromRecursion ? tr._("Wähle Aktion für alle (übrigen) referenzierten Dateien.") : tr._("Wähle, was mit der Referenz-Datei geschehen soll.");
                        data.AddControl(new SimpleTaskInfoButton() { Text = resultFirst, Description = tr._("Datei durch manuelles Speichern erhalten und den Checkout existent lassen. Erst beim Schließen der Anwendung erscheint dieser Dialog erneut."), Infos = GenCheckoutHtml(checkout), Result = SimpleTaskResult.StopCheckout });
                        data.AddControl(new SimpleTaskButton() { Text = tr._("Datei speichern"), Description = tr._("Eine erneute Möglichkeit versuchen. Warten Sie einen Augenblick, bis die Datei als frei zum Schreiben gekennzeichnet ist."), Result = SimpleTaskResult.Continue });

                        if (waitingCheckouts.Count > 0)
                        {
                            data.CheckBoxText = tr.P_("{0} referenzierte Datei.", "{0} referenzierte Dateien.", waitingCheckouts.Count, waitingCheckouts.Count);
                            data.CheckBoxVisible = true;
                        }
                        else
                        {
                            data.CheckBoxVisible = false;
                        }

                        MelnoTec.Common.WPF.SimpleTaskDialog dialog = new MelnoTec.Common.WPF.SimpleTaskDialog() { DataContext = data };
                        if (pw == null)
                        {
                            dialog.ShowInTaskbar = true; // nur wenn kein pwin übergeben wurde, dann hat man zumindenst schonmal zugriff 
                            dialog.ShowDialog();
                        }
                        else
                            pw.HostDialog(dialog);

                        result = data.Result;
                        removeAll = data.CheckBoxChecked;
                    };
                    if (pwin != null && pwin.InvokeRequired)
                        pwin.Invoke(new Action(() => doIt(pwin)));
                    else
                        doIt(pwin);

                    if (result == SimpleTaskResult.Continue)
                    {
                        actuallyClosedCheckouts.Add(checkout);
                        if (removeAll == false)
                            continue;
                        actuallyClosedCheckouts.AddRange(waitingCheckouts);
                        waitingCheckouts.Clear();
                        break;
                    }
                    if (result == SimpleTaskResult.StopCheckout)
                    {
                        if (doClosedFromRecursion == true)
                        {
                            waitingCheckouts.RemoveAll(w => w.GroupId == checkout.GroupId);
                            actuallyClosedCheckouts.RemoveAll(w => w.GroupId == checkout.GroupId);
                        }
                        if (removeAll == false)
                            continue;
                        foreach (Checkout check in waitingCheckouts.Where(a => String.IsNullOrEmpty(a.GroupId) == false))
                            actuallyClosedCheckouts.RemoveAll(w => w.GroupId == check.GroupId);
                        waitingCheckouts.Clear();
                        break;
                    }

                    // dann abbrechen
                    return;
                }

                #region Stop or ShowVersion Archive OCR
                // Items that need a new version are collected before Stop runs: file items not on
                // their last version, not in state Created, whose parent requests versions on
                // checkin.
                var versionCheckouts =
                    actuallyClosedCheckouts.Where(a =>
                        a.Item != null
                        && (a.Item as FileItem)?.OnLastVersion == false
                        && (a.Item as FileItem)?.State != FileState.Created
                        && (a.Item.Parent as IActionItem)?.CreateVersionCheckin == true
                    ).Select(a => a.Item).ToArray();

                // Grouped checkouts are not stopped one by one; each distinct group is stopped
                // once instead.
                var groups = new HashSet<CheckoutGroup>(actuallyClosedCheckouts.Where(a => String.IsNullOrEmpty(a.GroupId) == false)
                    .Select(a => a.Parent.CheckoutGroups[a.GroupId]));

                actuallyClosedCheckouts.RemoveAll(a => String.IsNullOrEmpty(a.GroupId) == false);

                foreach (Checkout co in actuallyClosedCheckouts)
                {
                    co.Stop(pwin, false);
                }
                foreach (CheckoutGroup group in groups)
                {
                    group.Stop(pwin, false);
                }
                CreateVersionArchiveOCR(pwin, versionCheckouts);
                #endregion
            }
            finally
            {
                // The lock taken by the loop at the top is released on every exit path, including
                // the early returns after a cancelled prompt.
                Monitor.Exit(checkouts);
            }
        }


        /// <summary>
        /// Runs one version/archive/OCR job for all given items, using the parent of the first item
        /// for every id; an empty sequence does nothing.
        /// </summary>
        private static void CreateVersionArchiveOCR(IParentWindow pwin, IEnumerable<BaseItem> items)
        {
            if (items.Any())
            {
                Action<IProgressParentWindow> job = p =>
                {
                    var flags = BgJobs.UploadFlags.CreateVersion | BgJobs.UploadFlags.VersionWithoutDialog;
                    BgJobs.DoVersionArchiveOCR(p, items.First().Parent, items.Select(a => a.Id).ToArray(), flags, null);
                };
                // On a foreign thread the job is queued asynchronously on pwin and this method
                // returns before it runs.
                if (pwin != null && pwin.InvokeRequired)
                {
                    pwin.InvokeAsync(() => ProgressWrapper.RunJob(pwin, tr._("Erstelle Version, verarbeite und archiviere"), job, ProgressWindow.Options.OperationIsNotUndoable));
                    return;
                }
                ProgressWrapper.RunJob(pwin, tr._("Erstelle Version, verarbeite und archiviere"), job, ProgressWindow.Options.OperationIsNotUndoable);
            }
        }

        /// <summary>
        /// Merkt einen geänderten Checkout zum Hochladen vor und lädt ihn hoch, sobald die Anwendung aktiv ist
        /// </summary>
        public static void CheckoutUpdated(Checkout c, ref FileStream fStream)
        {
            // The file is registered first with a null stream so a later Checkin handles it even
            // if it cannot be uploaded now.
            lock (checkouts)
            {
                if (!checkouts.ContainsKey(c))
                    checkouts.Add(c, null);
            }

            // While the app is in the background or jobs run, the caller keeps its stream and the
            // timer retries later.
            if (!Helper.ApplicationIsActivated() || ProgressWrapper.HasRunningBackgroundJobs)
            {
                updateTimer.Enabled = true;
                return;
            }

            lock (checkouts)
            {
                // A different stream stored earlier is closed before it is replaced; the same
                // stream passed again is kept.
                if (checkouts.ContainsKey(c) && checkouts[c] != null && checkouts[c] != fStream)
                    checkouts[c].Close();
                checkouts[c] = fStream;
            }
            // Clearing the caller's reference hands ownership of the stream to this class; from
            // here UploadChanges or CheckoutUploadFile closes it.
            fStream = null;
            Checkin();
        }

        /// <summary>
        /// Hauptfenster wurde aktiviert: vorgemerkte Änderungen hochladen
        /// </summary>
        public static void OnMainWndActivated()
        {
            // Runs Checkin off the UI event; Checkin then moves itself to the dispatcher.
            ThreadPool.QueueUserWorkItem((_) => Checkin());
        }


        /// <summary>
        /// Überprüft die Datei eines Checkouts auf Änderung und lädt sie ggf. hoch
        /// </summary>
        /// <param name="pwin">Parent Window</param>
        /// <param name="item">Item, zu dem der Checkout gesucht wird</param>
        public static void UpdateCheckout(IParentWindow pwin, BaseItem item)
        {
            // Items without a checkout are ignored.
            Checkout checkout = FindCheckout(item);
            if (checkout == null)
                return;

            FileStream fstream = null;
            try
            {
                // The read stream is opened before the job so an open failure is reported at once
                // with the caller's window; the background upload then closes it.
                fstream = new FileStream(checkout.LocalFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception ex)
            {
                Message.Error(pwin, 0x42, ex, null, tr._("Beim Update der Datei '{0}' ist ein Fehler aufgetreten.", checkout.Item.Name));
                return;
            }
            ProgressWrapper.RunBackgroundJob(Helper.GetProgress(pwin), pwin, p =>
            {
                CheckoutUploadFile(p, p.Progress, checkout.Parent.Connection, checkout.Id, fstream, false);
            }, false);
        }

        /// <summary>
        /// Uploads a checkout's local file under a server lock and closes fStream on every path;
        /// with rethrow the caller receives the exception, otherwise the error is shown here.
        /// </summary>
        static void CheckoutUploadFile(IParentWindow pw, IProgressStatus progress, SystemConnection conn, string itemId, FileStream fStream, bool rethrow)
        {
            Logging.WriteDebug("Handle Checkin " + itemId);
            Checkout checkout = FindCheckout(conn, itemId);
            // The checkout may have been replaced since the upload was queued; the user is told
            // and nothing is uploaded.
            if (checkout == null)
            {
                Message.ErrorBox(pw, tr._("Checkout für Datei '{0}' konnte nicht gefunden werden. Der Checkout wurde überschrieben!", itemId));
                fStream.Close();
                return;
            }

            try
            {
                // The lock is held only while the file is sent and the parent's cache refreshed.
                using (conn.AcquireLock(checkout.Id, false))
                {
                    conn.UpdateFile(progress, checkout.Id, checkout.LocalFile, FileSystemEditOptions.Silent);
                    conn.UpdateCache(checkout.ParentId);
                }
            }
            catch (Exception ex)
            {
                // With rethrow the stream is closed and the caller gets the exception;
                // on the other path the stream is always closed.
                if (rethrow)
                {
                    fStream?.Close();
                    throw;
                }
                // LockIsNotReleased is not reported; the file is registered again on its next
                // change.
                if (!(ex is DMSException && (ex as DMSException).Type == MelnoTec.DMS.Connection.Types.RequestResultType.LockIsNotReleased))
                {
                    Message.Error(pw, 0x43, ex, null, tr._("Beim Update der Datei '{0}' ist ein Fehler aufgetreten. Grund: {1}", checkout.Item.Name, ex.Unwrap().Message));
                }
                fStream.Close();
                return;
            }
            // The new write time becomes LastUpdate, so UploadChanges sees this state as already
            // uploaded.
            checkout.LastUpdate = System.IO.File.GetLastWriteTime(checkout.LocalFile);

            // Streamvariable schließen
            fStream.Close();

            // StopAfterUpdate is set by DocumentClosed when the editor closed with unsaved uploads
            // pending; the checkout ends once this final upload succeeded.
            if (checkout.StopAfterUpdate)
                checkout.Stop(pw, false);

            progress.Status(100.0, tr._("Datei erfolgreich aktualisiert."));
        }

        /// <summary>
        /// Sucht zu einer Item-ID den Checkout
        /// </summary>
        public static Checkout FindCheckout(BaseItem item)
        {
            // Links are looked up by their source id, since checkouts are keyed by the id of the
            // file they point to.
            if (item is ILinkItem)
                return FindCheckout(item.Connection, ((ILinkItem)item).SourceId);
            else
                return FindCheckout(item.Connection, item.Id);
        }

        /// <summary>
        /// Sucht zu einer ID den Checkout
        /// </summary>
        public static Checkout FindCheckout(SystemConnection conn, string id)
        {
            // Null or empty ids, servers without a session and unknown ids all yield null.
            if (String.IsNullOrEmpty(id)) return null;


            CheckoutConnection checkoutConn;
            if (connections.ContainsKey(conn))
                checkoutConn = connections[conn];
            else
                return null;

            if (checkoutConn.Checkouts.ContainsKey(id))
                return checkoutConn.Checkouts[id];
            else
                return null;
        }

        /// <summary>
        /// Erstellt zu dem übergebenen Item einen Checkout, falls noch keiner existiert
        /// </summary>
        public static void CreateItemCheckout(IParentWindow pwin, BaseItem item, string localFile)
        {
            // Only file items that implement IActionItem, are not a version and can be opened get
            // a checkout; a checkout that already exists is left as it is.
            string f = localFile;
            IActionItem a = item as IActionItem;
            FileItem fitem = FileLinkItem.AsFileItem(item);
            if (fitem == null || a == null || a.IsVersion || !a.CanOpen) return;

            if (FindCheckout(fitem) != null)
                return;

            // None flags mean the file is extracted to localFile or a generated path and only
            // reported, not opened.
            ProgressWrapper.RunBackgroundJob(Helper.GetProgress(pwin), pwin, p => DoItemCheckoutWOpen(p, fitem, CheckoutFlags.None, f, false), false);
        }

        public static void EditItem(IParentWindow pwin, BaseItem item, bool openAs)
        {
            EditItems(pwin, new BaseItem[] { item }, openAs);
        }

        public static void EditItems(IParentWindow pwin, IEnumerable<BaseItem> items, bool openAs = false)
        {
            // Item:
            // - FileItem oder SymlinkItem
            // - Zugriffslevel volle Rechte
            // - am aktuellsten Stand
            var its = items.Select(a => CheckoutManager.GetFileSystemItemForLinkItemOrFileSystemItem(a)).ToList();

            try
            {
                // Cast is lazy; Any enumerates it and throws InvalidCastException when an item is
                // not an IActionItem, which ends the method quietly, as does a version or an item
                // that cannot be opened.
                var tmp = its.Cast<IActionItem>();
                if (tmp == null || tmp.Any() == false ||
                    tmp.Count() < its.Count() || // cast entries failed
                    tmp.Any(a => (a.IsVersion || !a.CanOpen)))
                    return;
            }
            catch (InvalidCastException)
            {
                return;
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                return;
            }

            // Items whose extension matches that of EmlEditor or MsgEditor, compared
            // case-insensitively, need an extra confirmation before editing.
            var filteredFileItems = its.Where(a =>
            {
                string ext = Path.GetExtension(a.Name);
                return String.Equals(ext, Path.GetExtension(ConfigConstants.EmlEditor),
                    StringComparison.InvariantCultureIgnoreCase) == true
                || String.Equals(ext, Path.GetExtension(ConfigConstants.MsgEditor),
                    StringComparison.InvariantCultureIgnoreCase) == true;
            }).ToList();

            int filteredCount = filteredFileItems.Count();

            // A single such file gets a yes/no question; No removes it from the list.
            if (filteredCount == 1)
            {
                if (Message.Question(pwin, tr._("Möchten Sie '{0}' wirklich bearbeiten?", filteredFileItems.First().Name)) == MessageBoxResult.No)
                {
                    its.Remove(filteredFileItems.First());
                }
            }
            else
            {
                // With several such files each one is asked about; ticking the checkbox stores
                // that answer and applies it to the rest without more dialogs. With none, the loop
                // below simply does not run.
                SimpleTaskResult? rememberedResult = null;
                SimpleTaskResult lastResult = default(SimpleTaskResult);
                Action<IParentWindow, BaseItem> askItem = (pw, it) =>
                {
                    SimpleTaskDialogModel data = new SimpleTaskDialogModel(tr._("Transformation bestätigen"));
                    data.AddControl(new SimpleTaskLabel() { Text = tr._("Möchten Sie '{0}' wirklich bearbeiten?", it.Name) });
                    data.AddControl(new SimpleTaskInfoButton() { Text = tr._("Informationen"), Infos = Helper.GenButtonInfos(it, null), Result = SimpleTaskResult.Properties });
                    data.AddControl(new SimpleTaskInfoButton() { Text = tr._("Abbrechen"), Result = SimpleTaskResult.Continue });
                    data.AddControl(new SimpleTaskInfoButton() { Text = tr._("Löschen"), Result = SimpleTaskResult.Abort });

                    data.CheckBoxText = tr.P_("{0} Datei.", "{0} Dateien.", filteredCount, filteredCount);
                    data.CheckBoxVisible = true;

                    MelnoTec.Common.WPF.SimpleTaskDialog dialog = new MelnoTec.Common.WPF.SimpleTaskDialog() { DataContext = data };
                    if (pw == null)
                    {
                        dialog.ShowInTaskbar = true; // Sollte es null verweise geben, setzten wir das Ding in die Taskleiste
                        dialog.ShowDialog();
                    }
                    else
                        pw.HostDialog(dialog);

                    if (data.CheckBoxChecked)
                        rememberedResult = data.Result;
                    lastResult = data.Result;
                };

                foreach (BaseItem filteredItem in filteredFileItems)
                {
                    if (rememberedResult.HasValue == false)
                    {
                        if (pwin != null && pwin.InvokeRequired)
                            pwin.Invoke(new Action(() => askItem(pwin, filteredItem)));
                        else
                            askItem(null, filteredItem);
                    }

                    // The remembered answer wins; otherwise the last dialog's result is used.
                    // Abort ends the whole method, Continue drops this item, any other result
                    // keeps it.
                    SimpleTaskResult result = rememberedResult.GetValueOrDefault(lastResult);
                    if (result == SimpleTaskResult.Abort)
                        return;
                    if (result == SimpleTaskResult.Continue)
                        its.Remove(filteredItem);
                }
            }

            if (its.Count() == 0)
                return;

            // - vorhandene Checkouts suchen
            var existingCheckouts = its.Select(a => FindCheckout(a)).OfType<Checkout>().ToList();

            List<Checkout> failedCheckouts = new List<Checkout>();
            List<Checkout> stopCheckouts = new List<Checkout>();
            for (int it = 0; it < existingCheckouts.Count(); ++it)
            {
                var checkout = existingCheckouts[it];

                // A checkout without a local path cannot be reopened; it is reported as failed and
                // stopped at the end.
                if (String.IsNullOrEmpty(checkout.LocalFile) == true)
                {
                    failedCheckouts.Add(checkout);
                    stopCheckouts.Add(checkout);
                    continue;
                }

                // A checkout whose local file is gone gets a three-way prompt before anything is
                // opened.
                if (!File.Exists(checkout.LocalFile))
                {
                    SimpleTaskResult result = SimpleTaskResult.Abort;
                    Action<IParentWindow> doIt = pw =>
                    {
                        SimpleTaskDialogModel data = new SimpleTaskDialogModel(tr._("Lokale Datei wurde gelöscht oder verschoben."));
                        data.CheckBoxVisible = false;
                        data.AddControl(new SimpleTaskLabel() { Text = tr._("Die lokale Datei bzw. deren Ausgabe-Ordner kann nicht gefunden werden."), Description = tr._("Checkin durchführen") });
                        data.AddControl(new SimpleTaskInfoButton() { Text = tr._("Datei nicht überschreiben können"), Description = tr._("Der lokale Checkout wird verworfen und die Datei, wenn möglich neu in den gewünschten Pfad extrahiert."), Infos = CheckoutManager.GenCheckoutHtml(checkout), Result = SimpleTaskResult.StopCheckout });
                        data.AddControl(new SimpleTaskButton() { Text = tr._("Im alten Pfad neu anlegen"), Description = tr._("Die Datei wird nicht aktualisiert und in den alten Pfad anlegt. Diese ist unverändert, wird nicht überschrieben und wird nicht gelöscht."), Result = SimpleTaskResult.Continue });
                        data.AddControl(new SimpleTaskInfoButton() { Text = tr._("Datei neu auschecken"), Description = tr._("Die Datei wird erneut vom Server geladen und zur Bearbeitung geöffnet."), Infos = Helper.GenButtonInfos(checkout.Item, null), Result = SimpleTaskResult.Retry });

                        MelnoTec.Common.WPF.SimpleTaskDialog dialog = new MelnoTec.Common.WPF.SimpleTaskDialog() { DataContext = data };
                        if (pw == null)
                        {
                            dialog.ShowInTaskbar = true; // Sollte es null verweise geben, setzten wir das Ding in die Taskleiste
                            dialog.ShowDialog();
                        }
                        else
                            pw.HostDialog(dialog);

                        result = data.Result;
                    };
                    if (pwin != null && pwin.InvokeRequired)
                        pwin.Invoke(new Action(() => doIt(pwin)));
                    else
                        doIt(null);

                    // StopCheckout stops the checkout at the end; Continue skips opening; Retry
                    // extracts the file again into the old path and opens it. Any other result
                    // falls through to the open step below.
                    if (result == SimpleTaskResult.StopCheckout)
                    {
                        stopCheckouts.Add(checkout);
                        continue;
                    }
                    if (result == SimpleTaskResult.Continue)
                        continue;
                    if (result == SimpleTaskResult.Retry)
                    {
                        CheckoutFlags flags = CheckoutFlags.Open;
                        if (checkout.FromThisSession)
                            flags |= CheckoutFlags.FromThisSession;
                        if (openAs)
                            flags |= CheckoutFlags.OpenAs;
                        // localFile is null and reextract true, so CreateCheckout reuses the
                        // checkout's stored path.
                        ProgressWrapper.RunBackgroundJob(Helper.GetProgress(pwin), pwin, p => DoItemCheckoutWOpen(p, checkout.Item, flags, null, true), false);
                        continue;
                    }
                }

                // An existing local file is simply opened again in its editor.
                DoExternalCheckoutEdit(pwin, checkout, openAs, false);
            }

            // - für Items ohne Checkout neue Checkouts erstellen
            foreach (BaseItem newItem in its.Where(a => existingCheckouts.Any(c => string.Equals(c.Id, a.Id)) == false))
            {
                CheckoutFlags flags = CheckoutFlags.FromThisSession | CheckoutFlags.Open;
                if (openAs)
                    flags |= CheckoutFlags.OpenAs;
                ProgressWrapper.RunBackgroundJob(Helper.GetProgress(pwin), pwin, p =>
                {
                    if (FindCheckout(newItem) == null)
                        DoItemCheckoutWOpen(p, newItem, flags, null, false);
                }, false);
            }

            // One failure names the file; several are listed one per line in a single message.
            if (failedCheckouts.Count() == 1)
                Message.ErrorBox(pwin, tr._("Beim Erstellen des Checkouts für Datei '{0}' ist ein Fehler aufgetreten.", failedCheckouts.First().Item.Name));


            if (failedCheckouts.Count() > 1)
            {
                StringBuilder sb = new StringBuilder();

                foreach (string item in failedCheckouts.Select(a => a.Item.Name))
                {
                    sb.AppendLine("- " + item);
                }
                Message.ErrorBox(pwin, tr._("Beim Erstellen des Checkouts für Dateien '{0}' ist ein Fehler aufgetreten.", sb.ToString()));
            }

            // Stopping is done last, after all prompts and openings.
            foreach (Checkout checkout in stopCheckouts)
            {
                checkout.Stop(pwin, false);
            }
        }

        /// <summary>
        /// Liefert zu einem Link-Item das verknüpfte Datei-Item, sonst das Item selbst
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private static BaseItem GetFileSystemItemForLinkItemOrFileSystemItem(BaseItem item)
        {
            // Returns the linked file item for links that IsFileItem accepts, and the item itself
            // for everything else.
            if (FileLinkItem.IsFileItem(item))
                return FileLinkItem.AsFileItem(item);

            return item;
        }

        /// <summary>
        /// Erstellt den Checkout und öffnet die Datei je nach Optionen zur Bearbeitung
        /// </summary>
        private static void DoItemCheckoutWOpen(IProgressParentWindow p, BaseItem item, CheckoutFlags flags, string localFile, bool reextract)
        {
            // A null checkout ends quietly, since CreateCheckout has already shown its own error.
            Checkout checkout = CreateCheckout(p, p.Progress, item, localFile, reextract);
            if (checkout != null)
            {
                checkout.FromThisSession = (flags & CheckoutFlags.FromThisSession) != 0;
                if ((flags & CheckoutFlags.Open) != 0)
                {
                    // The true argument is passed as duplicatedClosable.
                    DoExternalCheckoutEdit(p, checkout, (flags & CheckoutFlags.OpenAs) != 0, true);
                    return;
                }
                Message.Info(p, tr._("Die Datei wurde nach '{0}' ausgecheckt.", checkout.LocalFile));
            }
        }

        /// <summary>
        /// Updatet die Daten zu einem Checkout, erstellt falls nötig den Checkout.
        /// Gibt den checkout zurück.
        /// </summary>
        public static Checkout CreateCheckout(IParentWindow pwin, IProgressStatus progress, BaseItem item, string localFile, bool reextract)
        {
            // Called from a background job it runs synchronously on the dispatcher and returns
            // that result, so checkouts are only created there.
            if (Dispatcher.InvokeRequired)
                return (Checkout)Dispatcher.Invoke(new Func<Checkout>(() => CreateCheckout(pwin, progress, item, localFile, reextract)));

            // Item:
            // - FileItem oder SymlinkItem
            // - Zugriffslevel volle Rechte
            // - am aktuellsten Stand

            if (TorroNix.SystemItems.FileLinkItem.IsFileItem(item))
                item = TorroNix.SystemItems.FileLinkItem.AsFileItem(item);

            IActionItem actItem = item as IActionItem;
            // Items that are no IActionItem or cannot be edited, and servers without a session,
            // yield null without a message.
            if (actItem == null || actItem.CanEdit == false)
            {
                return null;
            }

            CheckoutConnection checkoutConn;
            if (connections.ContainsKey(item.Connection))
                checkoutConn = connections[item.Connection];
            else
                return null;

            Checkout checkout = null;

            // Locking the CheckoutConnection matches HandleNotification, so a lock notification
            // for this item is handled after the checkout exists.
            lock (checkoutConn)
            {
                // Items with file dependencies are checked out together as a group; the group's
                // main file checkout is returned, or null if the group checkout failed.
                if (actItem.HasFileDeps(true))
                {
                    // referenzierte Dateien werden als Gruppe ausgecheckt
                    checkout = checkoutConn.CreateGroupCheckout(pwin, progress, item)?.MainFile;
                }
                else
                {
                    string reextractFile;
                    string itemName;
                    // wenn der Checkout bereits existiert, nur bei reextract neu laden
                    checkout = FindCheckout(item);
                    if (checkout != null)
                    {
                        // Without reextract an existing checkout is returned unchanged and nothing
                        // is downloaded.
                        if (reextract == false)
                            return checkout;
                        reextractFile = checkout.LocalFile;
                        itemName = checkout.Item.Name;
                        // The old local path is cleared while the file is extracted again and set
                        // again after a successful extract; if the old file cannot be opened the
                        // old path is put back, otherwise the checkout keeps a null LocalFile.
                        checkout.LocalFile = null;
                    }
                    else
                    {
                        string ext = string.Empty;
                        string name = string.Empty;
                        reextractFile = localFile;
                        itemName = actItem.FileName;
                        try
                        {
                            // If the file name cannot be split, name becomes "Unbenannt" and ext
                            // stays empty.
                            ext = Path.GetExtension(itemName);
                            name = Path.GetFileNameWithoutExtension(itemName);
                        }
                        catch (Exception)
                        {
                            name = "Unbenannt";
                        }
                        if (string.IsNullOrEmpty(localFile))
                        {
                            do
                            {
                                // Without a target a unique name is built in CheckoutPath, retried
                                // while the file exists: item "Report.docx" with random 4217 gives
                                // "Report [04217].docx".
                                reextractFile = CheckoutPath + name + " [" + string.Format("{0:00000}]", new Random().Next(0, 65535)) + ext;
                            } while (File.Exists(reextractFile));
                        }
                    }
                    //Öffnen des Files
                    bool fileCreated = false;
                    try
                    {
                        // FileMode.Create creates the file or empties an existing one, so a
                        // re-extract overwrites the old local copy.
                        using (FileStream stream = new FileStream(reextractFile, FileMode.Create))
                        {
                            // fileCreated tells the error handlers whether the old file was
                            // already truncated, which decides whether the old path is restored.
                            fileCreated = true;
                            item.Connection.ExtractToStream(progress, item, stream, false);
                        }
                    }
                    catch (System.IO.IOException ex)
                    {
                        if (checkout != null && !fileCreated)
                            checkout.LocalFile = reextractFile;
                        Logging.WriteException(ex);
                        Message.ErrorBox(pwin, tr._("Die Datei '{0}' konnte nicht zur Bearbeitung geöffnet werden. Grund: {1}", itemName, ex.Message));
                        return null;
                    }
                    catch (Exception ex)
                    {
                        if (checkout != null && !fileCreated)
                            checkout.LocalFile = reextractFile;
                        Message.Error(pwin, 0x44, ex, null, tr._("Bei der Bearbeitung von Datei '{0}' ist ein Fehler aufgetreten. Grund: {1}", itemName, ex.Unwrap().Message));
                        return null;
                    }

                    if (checkout != null)
                    {
                        checkout.LocalFile = reextractFile;
                        // Both times are set to the fresh file's write time, so UploadChanges sees
                        // the freshly extracted copy as unchanged.
                        checkout.LastUpdate = checkout.LastModificationTime = System.IO.File.GetLastWriteTime(reextractFile);
                    }
                    else
                    {
                        // A new checkout is created and a LockChanged notification with ItemId and
                        // ParentId is raised on the content connection so views of this item
                        // refresh.
                        checkout = checkoutConn.CreateCheckout(pwin, item, reextractFile);
                        // Explorer über den neuen Checkout benachrichtigen
                        Dictionary<string, string> data = new Dictionary<string, string>();
                        data["ItemId"] = item.Id;
                        data["ParentId"] = item.Parent?.Id;

                        checkoutConn.Connection.ContentConnection.DoItemNotifications(null, new MelnoTec.DMS.Connection.DMSItemNotificationEventArgs(new DMSItemNotification[] { new DMSItemNotification(DMSItemNotification.NotificationType.LockChanged, data) }));
                    }

                    // If no checkout could be created the extracted file is recorded in tempFiles.
                    if (checkout == null)
                    {
                        tempFiles.Add(reextractFile);
                    }
                }
            }

            return checkout;
        }

        /// <summary>
        /// Opens the checkout's local file in an external program and counts the opening on its
        /// group, which DocumentClosed counts down later.
        /// </summary>
        private static void DoExternalCheckoutEdit(IParentWindow iParentWindow, Checkout checkout, bool openAs, bool duplicatedClosable = false)
        {
            ProcessStartInfo startInfo = null;
            bool outlookDuplicated = false;
            string ext = Path.GetExtension(checkout.LocalFile);

            // Mail files (EmlEditor or MsgEditor extension) are not opened with the plain "open"
            // verb.
            if (ext.Equals(ConfigConstants.EmlEditor, StringComparison.InvariantCultureIgnoreCase) || ext.Equals(ConfigConstants.MsgEditor, StringComparison.InvariantCultureIgnoreCase))
            {
                outlookDuplicated = true;
            }
            if (!openAs)
            {
                startInfo = new ProcessStartInfo(checkout.LocalFile);
                startInfo.UseShellExecute = true;
                var verbs = MelnoTec.DMS.ShellExecuteVerbs.GetVerbsForFile(checkout.LocalFile);

                // "edit" is preferred; "open" is used unless the file is a mail file; without
                // either the verb is cleared.
                if (verbs.Contains("edit"))
                {
                    startInfo.Verb = "edit";
                }
                else if (verbs.Contains("open") && !outlookDuplicated)
                {
                    startInfo.Verb = "open";
                }
                else
                {
                    startInfo.Verb = null;
                }
            }
            // openAs, or a file without a usable verb, shows the Windows "Open with" dialog
            // through rundll32.
            if (startInfo == null || String.IsNullOrEmpty(startInfo.Verb))
            {
                string exePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "rundll32.exe");
                string openAsArgs = "shell32.dll,OpenAs_RunDLL " + checkout.LocalFile;
                startInfo = new ProcessStartInfo(exePath, openAsArgs);
                startInfo.UseShellExecute = true;
            }
            var checkoutProcess = new Process();
            checkoutProcess.EnableRaisingEvents = true;
            // Hier muss der Prozess geöffnet werden um die Datei zu öffnen
            try
            {
                checkoutProcess.StartInfo = startInfo;
                if (false == checkoutProcess.Start())
                {
                    checkoutProcess.Dispose();
                    checkoutProcess = null;
                }
                checkoutProcess = null;
                if (String.IsNullOrEmpty(checkout.GroupId) == false)
                {
                    // Each successful start of a grouped file raises the group's OpenCount;
                    // DocumentClosed only finishes a group once this count drops to zero.
                    checkout.Parent.CheckoutGroups[checkout.GroupId].OpenCount++;
                }
            }
            catch (Exception ex)
            {
                checkoutProcess = null;
                Message.Error(iParentWindow, 0x45, ex, null, tr._("Beim Öffnen einer Datei '{0}' ist ein Fehler aufgetreten. Grund: {1}", System.IO.Path.GetFileName(checkout.LocalFile), ex.Unwrap().Message));
            }
            checkout.Process = checkoutProcess;
        }

        /// <summary>
        /// Erzeugt die Anzeige-Informationen eines Checkouts für Dialog-Schaltflächen
        /// </summary>
        public static SimpleTaskButtonInfos GenCheckoutHtml(Checkout c)
        {
            // Builds the icon and texts shown next to checkout buttons in the prompts; a checkout
            // without a local path gives null.
            if (String.IsNullOrEmpty(c.LocalFile))
                return null;

            SimpleTaskButtonInfos infos = new SimpleTaskButtonInfos();
            if (String.IsNullOrEmpty(c.GroupId) == false)
            {
                // Grouped checkouts are described by the group: the icon comes from the first
                // member's extension.
                CheckoutGroup group = c.Parent.CheckoutGroups[c.GroupId];
                Checkout[] checkouts = group.Checkouts.ToArray();
                infos.Image = IconWrapper.getSystemIconForExtension(Path.GetExtension(checkouts[0].LocalFile));

                string text = String.Empty;
                // If the first member is not the group's main file the folder name of the group
                // path is shown bold; otherwise the main file's name, with a trailing backslash
                // when other members follow.
                if (checkouts[0].Id != group.Id)
                {
                    text = System.IO.Path.GetFileName(group.LocalPath) + @"\";
                }
                else
                {
                    text = Path.GetFileName(checkouts[0].LocalFile);
                    if (checkouts.Length > 1)
                    {
                        text += @"\";
                    }
                }
                infos.BoldText = text;
                // The other members' names are joined with backslashes: main "Plan.dwg" with
                // members "a.png" and "b.png" gives bold "Plan.dwg\" and normal text
                // "a.png\b.png".
                infos.NormalText = String.Join(@"\", checkouts.Where(a => a.Id != group.Id).Select(a => System.IO.Path.GetFileName(a.LocalFile)).ToArray());

                // The path part is truncated to 50 characters.
                infos.ColoredText = MelnoTec.Common.UtilityFunctions.TruncatePath(Helper.DetectSpecialPath(group.LocalPath), 50);
            }
            else
            {
                infos.Image = IconWrapper.getSystemIconForExtension(Path.GetExtension(c.LocalFile));
                infos.BoldText = System.IO.Path.GetFileName(c.LocalFile);

                infos.ColoredText = MelnoTec.Common.UtilityFunctions.TruncatePath(Helper.DetectSpecialPath(System.IO.Path.GetDirectoryName(c.LocalFile)), 50);
            }

            return infos;
        }

        /// <summary>
        /// Nach dem beenden einer Anwendung für die lokalen Daten den stopAfterUpdate flag setzten,
        /// da es sein kann das durch das schließen der anwendung ein letztes 'geändert' event geschieht
        /// </summary>
        public static void DocumentClosed(string document, IParentWindow pwin, bool stopAfterUpdate = false)
        {
            // An empty document name is ignored.
            if (String.IsNullOrEmpty(document)) return;

            // Only the first checkout of this session whose local file matches the document,
            // ignoring case, is handled; every exit of the loops is a return from the whole
            // action.
            Action removingCode = () =>
            {
                foreach (CheckoutConnection connection in connections.Values)
                {
                    foreach (var c in connection.Checkouts.Values)
                    {
                        if (c.FromThisSession && string.Equals(c.LocalFile, document, StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (!String.IsNullOrEmpty(c.GroupId))
                            {
                                var group = c.Parent.CheckoutGroups[c.GroupId];
                                // Grouped checkouts are counted down; while other group files are
                                // still open nothing is stopped.
                                group.OpenCount--;

                                if (group.OpenCount > 0)
                                    return;

                                foreach (var checkout in group.Checkouts)
                                {
                                    if (checkout != c)
                                    {
                                        // The group stays checked out while any other member waits
                                        // for release, is observed for upload, or was modified
                                        // since extraction.
                                        if (checkout.WaitsForFileRelease || checkouts.ContainsKey(checkout) || checkout.InitialModificationTime != checkout.LastModificationTime)
                                            return;
                                    }
                                }
                            }

                            bool stopAfterUpdate2 = stopAfterUpdate && c.FromThisSession;
                            // A file still held elsewhere is marked so it stops once released,
                            // unchanged or after its upload.
                            if (c.WaitsForFileRelease)
                            {
                                c.StopIfFileNotChanged = true;
                                c.StopAfterUpdate = stopAfterUpdate2;
                                return;
                            }
                            // A file queued for upload stops after that upload, through
                            // StopAfterUpdate in CheckoutUploadFile.
                            if (CheckoutManager.checkouts.ContainsKey(c))
                            {
                                c.StopAfterUpdate = stopAfterUpdate2;
                                return;
                            }
                            FileInfo info = null;
                            try
                            {
                                info = new FileInfo(c.LocalFile);
                            }
                            catch
                            {
                                return;
                            }
                            // A write time after the extraction means the file was edited; it
                            // stops after the upload that follows.
                            if (info.LastWriteTime > c.InitialModificationTime)
                            {
                                c.StopAfterUpdate = stopAfterUpdate2;
                                return;
                            }
                            // An untouched file is stopped at once, creating a version first under
                            // the same conditions as CloseCheckouts.
                            List<BaseItem> archiveVersion = new List<BaseItem>();
                            if (c.Item != null
                                && (c.Item as FileItem)?.OnLastVersion == false
                                && (c.Item as FileItem)?.State != FileState.Created
                                && (c.Item.Parent as IActionItem)?.CreateVersionCheckin == true)
                            {
                                archiveVersion.Add(c.Item);
                            }
                            c.Stop(ParentWindow, false);
                            CheckoutManager.CreateVersionArchiveOCR(pwin, archiveVersion);
                            return;
                        }
                    }
                }
            };
            // The work is queued through the thread pool onto the dispatcher, so it runs after the
            // caller returns and after any change notification already queued there.
            ThreadPool.QueueUserWorkItem((_) => CheckoutManager.Dispatcher.BeginInvoke(removingCode));

        }

        #endregion

        #region öffentliche-Eigenschaften

        /// <summary>
        /// Die Verbindungen für alle offenen DMS-Server
        /// </summary>
        public static Dictionary<SystemConnection, CheckoutConnection> Connections
        {
            // Returns the live dictionary, not a copy; changes made by callers affect this class
            // directly.
            get { return connections; }
        }

        /// <summary>
        /// Überprüfung, ob sich das Fenster im falschen Thread befindet
        /// </summary>
        public static MelnoTec.Common.ThreadDispatcher Dispatcher
        {
            // The dispatcher that many methods here marshal onto before touching connections or
            // checkouts.
            get { return dispatcher; }
        }

        /// <summary>
        /// Lokale Dateien, die beim Öffnen angelegt werden müssen.
        /// Diese werden beim Closen aus der DMS_Browser_Data gelöscht.
        /// </summary>
        public static List<string> TempFiles
        {
            // Returns the live list that CreateCheckout adds to.
            get { return tempFiles; }
        }

        /// <summary>
        /// Ziel-Pfad aller ausgecheckter Checkout-Daten
        /// </summary>
        public static string CheckoutPath
        {
            get
            {
                // The path is resolved once and cached; an empty cache is retried on each read.
                if (String.IsNullOrEmpty(checkoutPath))
                {
                    string p = null;

                    // The configured path is created if missing and gets a trailing separator:
                    // "D:\Checkouts" becomes "D:\Checkouts\"; any failure leaves the cache empty
                    // and falls through.
                    if (!String.IsNullOrEmpty(TorroNix.Properties.Settings.Default.CheckoutPath))
                    {
                        // Prüfen des Checkout-Verzeichnisses
                        try
                        {
                            p = TorroNix.Properties.Settings.Default.CheckoutPath;
                            if (!Directory.Exists(p))
                                Directory.CreateDirectory(p);

                            // Return path
                            if (p[p.Length - 1] != Path.DirectorySeparatorChar)
                                p += Path.DirectorySeparatorChar;
                            checkoutPath = p;
                        }
                        catch
                        {
                        }
                    }
                }

                // Wenn der alternative Weg noch nicht gesetzt wurde
                if (String.IsNullOrEmpty(checkoutPath))
                {
                    // Haupt-Checkout-Pfad generieren

                    string p = null;
                    // Fallback is a MelnoTec folder inside the user's documents folder; without a
                    // documents folder the temp path is returned without caching it.
                    p = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (String.IsNullOrEmpty(p))
                        return Path.GetTempPath();

                    // Return path
                    if (p[p.Length - 1] != Path.DirectorySeparatorChar)
                        p += Path.DirectorySeparatorChar;
                    p += @"MelnoTec" + Path.DirectorySeparatorChar;

                    // Zielverzeichnis anlegen wenn es nicht existiert
                    try
                    {
                        if (!Directory.Exists(p))
                            Directory.CreateDirectory(p);
                        checkoutPath = p;
                    }
                    catch
                    {
                    }
                }

                // Wenn es im User-Profile gar nicht will, nimm den Temp-Ordner
                if (String.IsNullOrEmpty(checkoutPath))
                    return Path.GetTempPath();

                // If the documents folder cannot be created either, the temp path is returned each
                // time, again without caching.
                return checkoutPath;
            }
            set
            {
                // Overrides the cached path; null or empty makes the next read resolve it again.
                checkoutPath = value;
            }
        }

        #endregion
    }
}

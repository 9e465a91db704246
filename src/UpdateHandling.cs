/*
 * Tracks whether a newer release exists and drives both the check and the user prompt for it.
 * CheckForUpdates fetches the release record through LoadUpdateInformation and compares its
 * Version with the running application version. It then stores the record and the flag, and posts
 * a prompt to the window when the check was manual or the record's AllowCheckEndDate has been
 * reached. ShowUpdateInformation later reads the stored record and chooses between an in-place
 * download and install, which needs a setup installation and a signed record, and opening the
 * release link. Every state change raises PropertyChanged, whose handler list is updated
 * lock-free.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using MelnoTec.Common;
using MelnoTec.SME.GUI.Progress;
using Newtonsoft.Json.Linq;

namespace TorroNix
{
    /// <summary>
    /// Class for manage the update situation of the client.
    /// Holds current information about possible updates and "when to check" the data.
    /// </summary>
    internal class UpdateHandling : Singleton<UpdateHandling>, INotifyPropertyChanged
    {
        /// <summary>
        /// Is an update available for the manager?
        /// </summary>
        private bool _updateAvailable;

        /// <summary>
        /// Is an update available for the manager?
        /// </summary>
        public bool UpdateAvailable
        {
            get { return this._updateAvailable; }
            set
            {
                this._updateAvailable = value;
                this.OnPropertyChanged(nameof(this.UpdateAvailable));
            }
        }

        /// <summary>
        /// The last time of update check.
        /// Set at the end of every call of CheckForUpdates.
        /// </summary>
        private DateTime? _lastUpdateCheck;

        /// <summary>
        /// Is the user aware of the available update?
        /// </summary>
        private bool _saidNo;

        /// <summary>
        /// Time of the last update check.
        /// </summary>
        public DateTime? LastUpdateCheck
        {
            get { return this._lastUpdateCheck; }
            set
            {
                this._lastUpdateCheck = value;
                this.OnPropertyChanged(nameof(this.LastUpdateCheck));
            }
        }

        /// <summary>
        /// The dictionary holding the information of the new release.
        /// </summary>
        private Dictionary<string, string> _data;

        /// <summary>
        /// Get the information about any new release
        /// </summary>
        /// <returns>if set, a dictionary containing the data of any release. Can be invalid.</returns>
        private Dictionary<string, string> GetData()
        {
            return this._data;
        }

        /// <summary>
        /// Sets the information about a new version.
        /// </summary>
        /// <param name="d">The data.</param>
        private void SetData(Dictionary<string, string> d)
        {
            this._data = d;
            // Listeners receive the field name "_data" as the property name, not the name of a
            // public property.
            this.OnPropertyChanged(nameof(this._data));
        }

        /// <summary>
        /// PropertyChanged event handler
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;

        /// <summary>Event that is implicit called by event handling.</summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Lock-free add: the new handler is combined with a snapshot of the list, and the
                // result is published only if the field still holds that snapshot. If another
                // thread changed the field in between, CompareExchange returns the newer list and
                // the loop retries against it, so no concurrent subscription is lost.
                var handler = this._propertyChanged;
                PropertyChangedEventHandler assumed;
                do
                {
                    assumed = handler;
                    var combined = (PropertyChangedEventHandler)Delegate.Combine(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this._propertyChanged, combined, assumed);
                } while (!ReferenceEquals(handler, assumed));
            }
            remove
            {
                // Same retry loop as add; Delegate.Remove returns the list unchanged when the
                // handler was never subscribed, and null when it was the last one.
                var handler = this._propertyChanged;
                PropertyChangedEventHandler assumed;
                do
                {
                    assumed = handler;
                    var removed = (PropertyChangedEventHandler)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this._propertyChanged, removed, assumed);
                } while (!ReferenceEquals(handler, assumed));
            }
        }

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">Name of the changed property.</param>
        private void OnPropertyChanged(string propertyName)
        {
            // The field is read once, so a handler removed on another thread during the call
            // cannot cause a null invocation.
            this._propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs an update check (if configured) and raises notifications if possible
        /// </summary>
        /// <param name="wnd">the window to which messages should be sent</param>
        /// <param name="manual">the user trigged the update check manually</param>
        public void CheckForUpdates(ParentWindowEx wnd, bool manual)
        {
            try
            {
                // Any failure from loading, parsing or the validity check lands in the catch
                // block, which shows an error only when manual is true; automatic checks fail with
                // just a log entry.
                Dictionary<string, string> data = this.LoadUpdateInformation();
                // Only key presence is checked: Version, LinkInfo and Installer must exist,
                // whatever their values.
                if (!data.IsValidUpdateInformation())
                {
                    throw new Exception(tr._("Die Antwort auf die Update-Anfrage ist nicht verwendbar."));
                }

                // Versionsabfragen prüfen
                string versionManager = UtilityFunctions.ApplicationVersion;
                string versionRemote = data["Version"];
                var AktuelleClientVersion = new CKVersion(versionManager);
                var LaufendeWebDMSVersion = new CKVersion(versionRemote);
                // An update is offered only when the remote version is strictly higher; an equal
                // or lower version falls to the manual "already current" branch.
                if (LaufendeWebDMSVersion.IsHigher(AktuelleClientVersion))
                {
                    // Process: Update available, we've got a new version of the application on the server
                    DateTime acceptOldestDate = DateTime.Now.AddDays(1);
                    if (data.TryGetValue("AllowCheckEndDate", out string allowedPeriod))
                    {
                        // On a failed parse TryParseExact sets the out value to DateTime.MinValue,
                        // so an empty or malformed entry makes the date condition true at once. A
                        // valid date makes automatic checks start prompting on that day.
                        DateTime.TryParseExact(allowedPeriod, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out acceptOldestDate);
                    }

                    // Flag and data are stored before the prompt decision, so
                    // ShowUpdateInformation can be called later even when no prompt is shown now.
                    this.UpdateAvailable = true;
                    this.SetData(data);

                    // Compared against today's date at midnight; a parsed date carries no time
                    // part, so it qualifies on the day it names.
                    if (manual || acceptOldestDate <= DateTime.Now.Date)
                    {
                        // Declared as null first so the delegate can refer to itself when it
                        // reschedules.
                        Action showMessageAction = null;
                        showMessageAction = delegate
                        {
                            // Manual checks prompt at once; automatic ones wait until the window
                            // is visible and can take focus.
                            if (manual || (wnd.Visible && wnd.CanFocus))
                            {
                                // The prompt is skipped while _saidNo is set, even for a manual
                                // check.
                                if (!this._saidNo)
                                {
                                    // User was notified
                                    this.ShowUpdateInformation(wnd);
                                }
                            }
                            else
                            {
                                // Retries every ten seconds on a pool thread by posting the same
                                // action back to the window, repeating until the window is ready.
                                ThreadPool.QueueUserWorkItem((object state) =>
                                {
                                    Thread.Sleep(10000);
                                    try
                                    {
                                        // Any exception from posting is swallowed, which ends the
                                        // retry chain without surfacing an error.
                                        wnd.InvokeAsync(showMessageAction);
                                    }
                                    catch
                                    {
                                    }
                                });
                            }
                        };
                        // Starts the first attempt; any later attempts come from the retry above.
                        wnd.InvokeAsync(showMessageAction);
                    }
                }
                else if (manual)
                {
                    // Process: Still valid, no update on server. Only done when user wished to know.
                    // By default done once a day.
                    Message.Info(wnd, tr._("Sie benutzen bereits die aktuelle OTRS-Anwendung."));
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                if (manual)
                {
                    Message.ErrorBox(wnd, tr._("Probleme beim Prüfen aktueller Programmversionen. {0}", ex.Unwrap().Message));
                }
            }
            finally
            {
                // Runs on success and on failure alike, so the timestamp records the attempt, not
                // a successful check.
                this.LastUpdateCheck = DateTime.Now;
            }
        }

        private Dictionary<string, string> LoadUpdateInformation()
        {
            // Uses the UI culture's two-letter code when it matches a supported language
            // case-insensitively; otherwise, or when there is no culture, the default language is
            // used.
            string useLanguage = TranslationManager.CurrentCulture?.TwoLetterISOLanguageName;
            if (string.IsNullOrWhiteSpace(useLanguage) || !TranslationManager.SupportedLanguages.Any(l => l.Equals(useLanguage, StringComparison.OrdinalIgnoreCase)))
            {
                useLanguage = TranslationManager.DefaultLanguage;
            }

            bool trustedSignature;
            var param = new Dictionary<string, object>();
            if (Helper.AllowedUpdate.HasValue)
            {
                // updateOnly is sent only when AllowedUpdate has a value, and it is sent as its
                // ToString text.
                param["updateOnly"] = Helper.AllowedUpdate.ToString();
            }
            // Blocks until the request finishes. The body is parsed as a flat JSON object of
            // strings, and trustedSignature reports whether the body's signature verified.
            var result = UpdateInformationLoader.LoadUpdateInformation("https://update.example/api/update", Helper.UpdateId, System.Windows.Forms.Application.ProductVersion, useLanguage.ToLower(), param, out trustedSignature).ParseToUpdateInformation(false);

            // we need to store signed resources to identify whether he portable download is signed
            if (trustedSignature)
            {
                // A verified response is marked by an empty Signature entry, which
                // IsValidSignature tests by key presence. Add throws if the response already
                // carried that key, and the error ends in the catch of CheckForUpdates.
                result.Add("Signature", string.Empty);
            }
            else
            {
                // An unverified response keeps no server values: every known key is overwritten
                // with a placeholder, Version becomes empty and no Signature key is added, so the
                // silent update path is never taken for it.
                result.SetUpdateInformationDefaults();
            }

            return result;
        }

        /// <summary>
        /// Shows the update information.
        /// </summary>
        /// <param name="wnd">The WND.</param>
        public void ShowUpdateInformation(ParentWindowEx wnd)
        {
            // Without an available release and stored data there is nothing to show.
            if (!this.UpdateAvailable || this.GetData() == null)
            {
                return;
            }

            // We can update without user, we're installed and check the update itself.
            bool allowSilentUpdate = Program.InstalledWithSetup;
            Action update;
            if (allowSilentUpdate && this.GetData().IsValidSignature())
            {
                update = delegate
                {
                    try
                    {
                        // A missing Url entry is passed to DownloadHelper as an empty string.
                        var url = this.GetData().ContainsKey("Url") ? this.GetData()["Url"] : string.Empty;
                        var dl = new DownloadHelper(wnd, url);
                        // If RunJob throws, ProcessUpdate is skipped and the error goes to the
                        // catch below.
                        ProgressWrapper.RunJob(
                            wnd,
                            tr._("Dateien kopieren..."),
                            (IProgressParentWindow prgWindow) =>
                            {
                                // Installer is read through the indexer, so a missing key throws
                                // inside the job.
                                dl.DownloadAndPrepareUpdate(prgWindow, this.GetData()["Installer"]);
                            },
                            ProgressWindow.Options.CloseOnComplete | ProgressWindow.Options.ShowProgress);
                        dl.ProcessUpdate();
                    }
                    catch (Exception ex)
                    {
                        Message.Error(wnd, 99, ex, comment: tr._("Probleme beim Aktualisieren. {0}", ex.Unwrap().Message));
                    }
                };
            }
            else
            {
                update = delegate
                {
                    // Opens LinkDetails, or LinkInfo when LinkDetails is absent, through the
                    // shell.
                    Process.Start(UpdateInformationExtensions.LinkName(this.GetData()));
                };
            }

            // Both branches hand the same stored record, the silent flag and the chosen action to
            // the display helper.
            UpdateDisplayHelper.ShowUpdateInformation(
                wnd,
                this.GetData(),
                allowSilentUpdate,
                update);
        }
    }
}

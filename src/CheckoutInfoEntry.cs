/*
 * Wraps either one checkout or a checkout group as a single bindable row for a WPF list, exposing
 * display text, a warning state and an icon derived from the wrapped checkouts. Each constructor
 * stores the checkouts in an array and subscribes to every checkout's CheckoutChanged event, so
 * later state changes raise PropertyChanged for the warning-related properties. The getters
 * compute their values on each read from the first checkout or from all checkouts. ShowInfo,
 * ShowWarning and WarningControl follow InWarningState or the same two conditions it tests.
 */
using MelnoTec.Common;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TorroNix
{
    public class CheckoutInfoEntry : INotifyPropertyChanged
    {
        #region private Fields
        /// <summary>
        /// Row selection state; its setter raises PropertyChanged but does not touch the checkouts.
        /// </summary>
        private bool _checked;
        /// <summary>
        /// Holds one element for a single checkout, or a copy of the group's checkouts taken at
        /// construction, so checkouts added to the group later are not seen here.
        /// </summary>
        private Checkout[] _checkouts;
        /// <summary>
        /// Null when built from a single checkout; several getters use this null check to choose
        /// between single and group behavior.
        /// </summary>
        private CheckoutGroup _checkoutGroup;
        #endregion
        #region internal ctors
        internal CheckoutInfoEntry(Checkout c)
        {
            this._checkouts = new Checkout[] {c};
            // Through this handler the checkout keeps a reference to this entry for as long as the
            // subscription stands.
            c.CheckoutChanged += C_CheckoutChanged;
        }
        internal CheckoutInfoEntry(CheckoutGroup cg)
        {
            this._checkoutGroup = cg;
            this._checkouts = cg.Checkouts.ToArray();

            // refresh automaticly when each entry state changed
            foreach (var c in this.Checkouts)
                c.CheckoutChanged += C_CheckoutChanged;
        }
        #endregion
        #region public properties
        public Boolean Checked
        {
            get { return _checked; }
            set
            {
                // PropertyChanged is raised even when the new value equals the old one.
                _checked = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Checked"));
            }
        }


        public String Name
        {
            get {
                // Checkouts[0] is read before any length check, so an entry needs at least one
                // checkout. With a group, a trailing "..." marks that more items follow. The last
                // segment of the group's LocalPath is shown unless the first checkout has the
                // group's Id, in which case that item's name plus "..." is shown.
                var firstOne = Checkouts[0];
                if (this.CheckoutGroup != null && Checkouts.Length > 0)
                {
                    if (firstOne.Id != this.CheckoutGroup.Id)
                        return Path.GetFileName(this.CheckoutGroup.LocalPath) + "...";
                    else
                        return firstOne.Item.Name + "...";
                }
                return firstOne.Item.Name;
            }
        }

        public String SubNames
        {
            get
            {
                if (this.CheckoutGroup == null)
                    return String.Empty;
                // Lists every checkout except the one whose Id matches the group, one name per
                // line separated by CRLF; a single checkout yields an empty string.
                return String.Join("\r\n", Checkouts.Where(a => a.Id != this.CheckoutGroup.Id).Select(a => a.Item.Name).ToArray());
            }
        }

        public String Connection
        {
            get
            {
                // Only the first checkout's connection is consulted; the label is a translated
                // "Server:" or "Local:" prefix followed by the connection name.
                if (Checkouts[0].Parent.Connection.IsServerConnection)
                    return MelnoTec.Common.tr._("Server: {0}", Checkouts[0].Parent.Connection.Name);
                return MelnoTec.Common.tr._("Local: {0}", Checkouts[0].Parent.Connection.Name);
            }
        }

        public String LocalFile
        {
            get
            {
                // A group shows its own LocalPath rather than a file path; either path goes
                // through Helper.DetectSpecialPath before display.
                if (this.CheckoutGroup != null)
                    return Helper.DetectSpecialPath(this.CheckoutGroup.LocalPath);
                return Helper.DetectSpecialPath(this.Checkouts[0].LocalFile);
            }
        }

        public String LastChange
        {
            get
            {
                // Shows the newest LastModificationTime across all checkouts; LINQ Max throws on
                // an empty array.
                var max = Checkouts.Select(a => a.LastModificationTime).Max();
                return MelnoTec.Common.tr._("{0} at {1}", max.ToShortDateString(), max.ToLongTimeString());
            }
        }

        public Boolean InWarningState
        {
            get
            {
                // True when any checkout waits for file release or was modified after its last
                // update. For example, LastUpdate 10:00 with LastModificationTime 10:05 counts as
                // a warning.
                return this.Checkouts.Any(a => a.WaitsForFileRelease || a.LastUpdate < a.LastModificationTime);
            }
        }

        public Visibility ShowInfo
        {
            get
            {
                // ShowInfo and ShowWarning are always opposites, so exactly one of the info and
                // warning areas is visible.
                if (this.InWarningState)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public Visibility ShowWarning
        {
            get
            {
                if (this.InWarningState)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        public UIElement WarningControl
        {
            get
            {
                // Builds a new TextBlock on every read. The file-release case is tested before the
                // outdated case, so a checkout that is both shows only the release message.
                if (Checkouts.Length == 1)
                {
                    if (Checkouts[0].WaitsForFileRelease)
                    {
                        var tb = new TextBlock() { TextWrapping = TextWrapping.Wrap,
                            Inlines = { MelnoTec.Common.tr._("The file you are processing has been coppied to a new version which will be checked in. You will not get the changes done later."), new Bold(new Run(tr._("You can only open this file after it has been checked it in.")))}
                        };
                        return tb;

                    }
                    else if (Checkouts[0].LastUpdate < Checkouts[0].LastModificationTime)
                    {
                        var tb = new TextBlock() { TextWrapping = TextWrapping.Wrap,
                            Inlines = { MelnoTec.Common.tr._("You are about to check in an outdated file. To prevent accidently overwriting chages from other users, we recommend that you get the latest version first.") }
                        };
                        return tb;
                    }
                }
                else if (Checkouts.Length > 1)
                {
                    TextBlock tb = new TextBlock();
                    tb.TextWrapping = TextWrapping.Wrap;
                    // With several checkouts, documents waiting for release take priority: one
                    // such document gets a message naming it, while several get a count, so 3
                    // waiting gives "3 documents...". Outdated documents are counted the same way
                    // only if none are waiting.
                    var firsts = Checkouts.Where(a => a.WaitsForFileRelease).Select(a => a.Item.Name).ToList();
                    if (firsts.Count == 1)
                    {
                        tb.Inlines.Add(tr._("Document '{0}' has been recently copied to a new version which will be checked in. You will not get the changes done later.", firsts[0]));
                        tb.Inlines.Add(new Bold(new Run(tr._("You can only open this file after it has been checked it in."))));
                        return tb;

                    }
                    else if (firsts.Count > 1)
                    {
                        tb.Inlines.Add(tr._("{0} documents have been coppied to a new version which will be checked in. You will not get the changes done later.", firsts.Count));
                        tb.Inlines.Add(new Bold(new Run(tr._("You can only open this file after it has been checked it in."))));
                        return tb;
                    }
                    firsts = Checkouts.Where(a => a.LastUpdate < a.LastModificationTime).Select(a => a.Item.Name).ToList();
                    if (firsts.Count == 1)
                    {
                        tb.Inlines.Add(tr._("You are about to check in an outdated document '{0}'. To prevent accidently overwriting chages from other users, we recommend that you get the latest version first.", firsts[0]));
                        return tb;
                    }
                    else if (firsts.Count > 1)
                    {
                        tb.Inlines.Add(tr._("You are about to check in {0} outdated documents. To prevent accidently overwriting chages from other users, we recommend that you get the latest version first.", firsts.Count));
                        return tb;
                    }
                }


                // Reached when nothing warns, and also for an empty array.
                return null;
            }
        }

        public ImageSource Image
        {
            get
            {
                if (Checkouts == null || Checkouts.Length == 0)
                    return null;
                // The icon comes from the first checkout's file extension, even for a group.
                return MainActions.IconWrapper.getSystemIconForExtension(Path.GetExtension(Checkouts[0].LocalFile));
            }
        }

        public String IconName
        {
            get
            {
                if (Checkouts == null || Checkouts.Length == 0)
                    return null;
                // A single checkout returns null, while more than one returns a fixed icon name
                // string.
                if (Checkouts.Length == 1)
                {
                    return null;
                }
                else
                    return "563b837a-afd8-4f1d-b145-48c97bed5a0c";
            }
        }
        #endregion

        #region internal properties
        /// <summary>
        /// The setters are private; the array and the group are assigned only in the constructors.
        /// </summary>
        internal Checkout[] Checkouts
        {
            get { return _checkouts; }
            private set { _checkouts = value; }
        }
        internal CheckoutGroup CheckoutGroup
        {
            get { return _checkoutGroup; }
            private set { _checkoutGroup = value; }
        }
        #endregion
        #region INotifyPropertyChanged Member

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Raises change only for properties derived from checkout state. Name and LastChange
        /// are not raised, so bindings to them stay stale until rebound.
        /// </summary>
        private void C_CheckoutChanged(object sender, EventArgs e)
        {
            // Checked is not raised here because it does not depend on checkout state. Raising
            // WarningControl makes bindings read the getter again, which builds a fresh TextBlock.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("SubNames"));
                PropertyChanged(this, new PropertyChangedEventArgs("InWarningState"));
                PropertyChanged(this, new PropertyChangedEventArgs("ShowInfo"));
                PropertyChanged(this, new PropertyChangedEventArgs("ShowWarning"));
                PropertyChanged(this, new PropertyChangedEventArgs("WarningControl"));
            }
        }
    }
}

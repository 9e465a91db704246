/*
 * Represents a set of checkouts that share one lock group id and one working folder, together with
 * its INI section and its tree item. One constructor builds it from freshly extracted dependencies
 * and writes the section; the other rebuilds it from that section during Reload. Both register the
 * group in the parent's CheckoutGroups and CheckoutItems, so an id that is already present throws.
 * The members are not stored here: they are read from the parent's Checkouts by group id. Stop
 * releases the locks, removes the checkouts and the INI sections, and then unregisters and
 * disposes the group.
 */
using MelnoTec.Common;
using TorroNix.SystemItems;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelnoTec.SME.GUI.Cache;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;

namespace TorroNix
{
    internal class CheckoutGroup : IDisposable
    {
        private CheckoutGroupItem m_group;
        private List<Item> m_items;
        private bool m_disposed = false;

        private CheckoutConnection m_parent;
        private string m_id;

        public int m_openCount = 0;

        public CheckoutGroup(CheckoutConnection parent, string id, string path, FileGroupList fl)
        {
            Parent = parent;
            Id = id;
            LocalPath = path;

            m_items = new List<Item>(fl.Select(a => new Item()
            {
                FileName = a.FileName,
                Id = a.Data.SubfileId,
                Version = a.Data.Flags.HasFlag(SubfileFlags.FixedSubfile) ? CKVersion.Zero : new CKVersion(a.Data.SubfileVersion)
            }));

            IniConfig ini = new IniConfig(parent.ConfigFileName);
            IniConfig.ConfigSection sec;
            if (ini.Sections.HasSection(Id))
                sec = ini.Sections[Id];
            else
            {
                sec = new IniConfig.ConfigSection(Id);
                ini.Sections.Add(Id, sec);
            }
            sec["path"].Value = path;
            // Each entry is written as "id:version:filename", and the entries are joined with "|";
            // the second constructor reads this format back.
            sec["items"].Value = string.Join("|", m_items.Select(a => a.Id + ":" + a.Version.ToString(3) + ":" + a.FileName).ToArray());
            ini.Save();

            m_group = new CheckoutGroupItem(this);

            // Registration comes last, after the INI file is saved and the tree item exists.
            Parent.CheckoutGroups.Add(id, this);
            Parent.CheckoutItems.Add(TreeItem);
        }

        public CheckoutGroup(CheckoutConnection parent, string id)
        {
            Parent = parent;
            Id = id;

            m_items = new List<Item>();

            IniConfig ini = new IniConfig(parent.ConfigFileName);
            // With no INI section, the group has no local path and no items but is still
            // registered.
            if(ini.Sections.HasSection(Id))
            {
                var sec = ini.Sections[Id];
                if(sec.HasValue("path"))
                    LocalPath = sec["path"].Value;
                if (sec.HasValue("items"))
                {
                    foreach(var itemdata in sec["items"].Value.Split('|'))
                    {
                        if (!string.IsNullOrEmpty(itemdata))
                        {
                            var itemDataArr = itemdata.Split(':');
                            // Entries that do not split into exactly three parts, for example a
                            // file name that contains a colon, are skipped.
                            if(itemDataArr.Length == 3)
                                m_items.Add(new Item() { Id = itemDataArr[0], Version = new CKVersion(itemDataArr[1]), FileName = itemDataArr[2] });
                        }
                    }
                }
            }

            m_group = new CheckoutGroupItem(this);

            Parent.CheckoutGroups.Add(id, this);
            Parent.CheckoutItems.Add(TreeItem);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // After this, TreeItem returns null and Stop does nothing.
                m_disposed = true;
                m_group = null;
            }
        }

        public bool Disposed { get { return m_disposed; } }

        public CheckoutGroupItem TreeItem { get { return m_group; } }

        public IEnumerable<Item> Items { get { return m_items; } }

        public CheckoutConnection Parent
        {
            get { return m_parent; }
            private set { m_parent = value; }
        }

        public string Id
        {
            get { return m_id; }
            private set { m_id = value; }
        }

        public int OpenCount
        {
            get { return m_openCount; }
            set { m_openCount = value; }
        }


        public IEnumerable<Checkout> Checkouts
        {
            get
            {
                // The main checkout, stored under the group id, comes first, followed by the other
                // checkouts whose GroupId matches; the snapshot allows the parent dictionary to
                // change during enumeration.
                if (Parent.Checkouts.ContainsKey(Id))
                    yield return Parent.Checkouts[Id];

                foreach (var a in Parent.Checkouts.Values.Where(a => a.Id != Id && a.GroupId == Id).ToArray())
                    yield return a;
            }
        }

        public bool CanStop
        {
            // A group with no checkouts counts as stoppable.
            get { return Checkouts.All(a => a.CanStop); }
        }


        public bool IgnoreOnDisconnect
        {
            get
            {
                // Is true if any single member asks to be ignored, and false for an empty group.
                return Checkouts.Any(a => a.IgnoreOnDisconnect);
            }
        }


        public string LocalPath
        {
            get; private set;
        }

        public Checkout MainFile
        {
            get
            {
                if (Parent.Checkouts.ContainsKey(Id))
                    return Parent.Checkouts[Id];
                else
                    return null;
            }
        }

        public void Stop(IParentWindow pwin, bool ignoreErrors = false)
        {
            if (m_disposed)
                return;

            // Locking on the parent connection makes Stop calls for groups on the same connection
            // run one at a time.
            lock (Parent)
            {
                try
                {
                    // Collects the member ids before any of them are removed from the parent.
                    Parent.Connection.ReleasePermanentLock(Id, Checkouts.Select(a => a.Id).ToArray(), ignoreErrors);
                }
                catch (Exception ex)
                {
                    var main = MainFile;
                    if (main != null)
                        Message.Error(pwin, 94, ex, null, tr._("Die Datei/der Ordner {0} konnte nicht eingecheckt werden ({1})", main.Item.Name, ex.Unwrap().Message));
                    else
                        Message.Error(pwin, 95, ex, null, tr._("Die Datei/der Ordner konnte nicht eingecheckt werden ({0})", ex.Unwrap().Message));
                    // When the release fails, the group and its checkouts stay registered and the
                    // INI file is not changed.
                    return;
                }

                IniConfig ini = new IniConfig(Parent.ConfigFileName);
                foreach (var checkout in Parent.Checkouts.Values.Where(a => a.GroupId == Id).ToArray())
                {
                    Parent.Checkouts.Remove(checkout.Id);
                    if (ini.Sections.HasSection(checkout.Id))
                    {
                        ini.Sections.Remove(checkout.Id);
                        // The file is saved after each removed section rather than once at the
                        // end.
                        ini.Save();
                    }
                    checkout.OnCheckoutStopped();
                    checkout.Dispose();
                }

                if (!string.IsNullOrEmpty(LocalPath) && Directory.Exists(LocalPath))
                    Program.TempPaths.Add(LocalPath);

                if (ini.Sections.HasSection(Id))
                {
                    ini.Sections.Remove(Id);
                    ini.Save();
                }

                Parent.CheckoutItems.Remove(TreeItem);
                Parent.CheckoutGroups.Remove(Id);
                // Disposing last lets the steps above still use TreeItem.
                Dispose();
            }
        }

        /// <summary>
        /// One "id:version:filename" entry as it is stored in the INI section.
        /// </summary>
        public class Item
        {
            public string FileName;
            public string Id;
            public CKVersion Version;
        }
    }
}

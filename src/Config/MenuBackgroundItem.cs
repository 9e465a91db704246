/*
 * Lets a user replace, reset or recolour the menu background image and highlight color stored on
 * one server connection, while holding a named server lock. Acquiring the lock downloads the
 * server's current image into a temp file and reads its stored color. Picking, rollback and
 * revert-to-default then change only local state (m_uploadFile, m_resetFile, Color), and save
 * pushes that state to the server and reloads it. While no lock is held, BackgroundImageManager
 * events keep the shown image and color in step with the running application. Each change of image
 * file recomputes a gradient palette from the image's main colors, listed ahead of a standard
 * palette.
 */
using TorroNix.Config.Views;
using TorroNix.HomeView;
using DevExpress.Mvvm;
using DevExpress.Xpf.Editors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix.Config;

/// <summary>
/// Konfigurationselement zum Upload des Hintergrundbildes
/// </summary>
class MenuBackgroundItem : ConfigTreeItemBase
{
    #region private fields

    private readonly ServerConfigItem m_parent;
    private EntryLock m_Lock;
    /// <summary>
    /// Temp file holding the server's image as downloaded on lock or after save; null when the
    /// server has no image.
    /// </summary>
    private string    m_currImageFile;
    /// <summary>
    /// File chosen by the user and not yet uploaded; at save it takes precedence over m_resetFile.
    /// </summary>
    private string    m_uploadFile;
    /// <summary>
    /// Set by revert-to-default; at save it removes the server file unless an upload is pending.
    /// </summary>
    private bool      m_resetFile;
    /// <summary>
    /// Gradient palette derived from the current or chosen image; null when there is no image file
    /// or reading it fails.
    /// </summary>
    private ColorPalette m_imgColors;
    /// <summary>
    /// Highlight color as last read from the server, compared with Color to detect a pending color
    /// change.
    /// </summary>
    private Color?        m_srvColor;

    #endregion

    /// <summary>
    /// Starts by showing the connection's image, or the global background if it has none, plus the
    /// connection's highlight color. Handlers are registered through WeakEventManager so the static
    /// event source does not keep this item alive.
    /// </summary>
    public MenuBackgroundItem(ServerConfigItem parent)
        : base(parent, parent.Id + al.atn(-1783943700), tr._(al.atn(-1783943686)))
    {
        m_parent = parent;
        IconName = al.atn(-1783944670);
        LockId   = al.atn(-1783944654);

        // Picking needs the lock; reverting also needs a server image and no reset already
        // pending.
        PickNewImageCommand  = new DelegateCommand(PerformPickNewImage, () => HasLock);
        RevertToDefaultCommand = new DelegateCommand(PerformRevertToDefault,
                                                     () => !m_resetFile && !string.IsNullOrEmpty(m_currImageFile) &&
                                                           HasLock);
        BackgroundImage = BackgroundImageManager.GetConnectionImage(m_parent.Connection) ??
                          BackgroundImageManager.BackgroundImage;
        m_srvColor = Color = BackgroundImageManager.GetConnectionHighlight(m_parent.Connection);
        //init palettes
        UpdatePalettes();
        WeakEventManager<BackgroundImageManager, DataEventArgs<SystemConnection>>.AddHandler(null, al.atn(-1783944601), BackgroundChanged);
        WeakEventManager<BackgroundImageManager, DataEventArgs<SystemConnection>>.AddHandler(null, al.atn(-1783944577), HighlightChanged);
    }

    public override int SortIndex => 40;

    private void BackgroundChanged(object sender, DataEventArgs<SystemConnection> e)
    {
        if (m_Lock != null) return; //on lock selected image may differ from running applications image
        BackgroundImage = BackgroundImageManager.GetConnectionImage(m_parent.Connection) ??
                          BackgroundImageManager.BackgroundImage;
    }

    private void HighlightChanged(object sender, DataEventArgs<SystemConnection> e)
    {
        if (m_Lock != null) return; //on lock selected color may differ from running applications image
        Color = BackgroundImageManager.GetConnectionHighlight(m_parent.Connection);
    }

    public override FrameworkElement EditControl => new MenuBackground { DataContext = this };

    public override bool HasChanged
    {
        get
        {
            if (!string.IsNullOrEmpty(m_uploadFile) || m_resetFile) return true;
            // Comparing nullable colors means clearing a server color to null also counts as a
            // change.
            if (m_srvColor != Color) return true;
            return base.HasChanged;
        }
    }

    #region commands

    public DelegateCommand PickNewImageCommand { get; set; }

    #endregion
    #region data

    public string BackgroundImage
    {
        get { return GetProperty(() => BackgroundImage); }
        set
        {
            if (SetProperty(() => BackgroundImage, value))
                RaisePropertyChanged(al.atn(-1783944620));
        }
    }

    public PaletteCollection Palettes
    {
        get { return GetProperty(() => Palettes); }
        set { SetProperty(() => Palettes, value); }
    }


    public Color? Color
    {
        get { return GetProperty(() => Color); }
        set
        {
            // Fully transparent black is treated as "no color" and stored as null.
            if (value.HasValue && value.Value == System.Windows.Media.Color.FromArgb(0, 0, 0, 0))
            {
                SetProperty(() => Color, null);
                return;
            }

            // Any other non-opaque color is made opaque, e.g. ARGB(128,10,20,30) is stored as
            // RGB(10,20,30).
            if (value.HasValue && value.Value.A != 255)
            {
                //alpha needed for global colors, but not for highlight
                SetProperty(() => Color, System.Windows.Media.Color.FromRgb(value.Value.R, value.Value.G, value.Value.B));
                return;
            }

            SetProperty(() => Color, value);
        }
    }

    #endregion

    /// <summary>
    /// Compares paths as strings, so a downloaded copy of the default image still counts as
    /// non-default.
    /// </summary>
    public bool IsDefaultImage => BackgroundImage == BackgroundImageManager.BackgroundImage;

    /// <summary>
    /// Discards pending local edits and reloads server state; runs inside a progress job on lock
    /// and after each save.
    /// </summary>
    private void LoadCurrentImage(IProgressParentWindow pw)
    {
        m_uploadFile = null;
        m_resetFile  = false;

        var info = m_parent.Connection.GetServerInformations();

        m_srvColor = null;
        string colors = null;
        // The stored value is parsed as an HTML color; a parse failure is swallowed and leaves
        // m_srvColor null. Only m_srvColor is refreshed here, while Color keeps its current value.
        if (info.Configuration?.Configuration.TryGetValue(al.atn(-1783944541), out colors) ?? false)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(colors))
                {
                    var c = System.Drawing.ColorTranslator.FromHtml(colors);
                    m_srvColor = System.Windows.Media.Color.FromRgb(c.R, c.G, c.B);
                }
            }
            catch
            {
            }
        }

        string EncodedFileName = null;
        // The stored file reference is hex-encoded and is decoded with FromHexString before the
        // download.
        if (info.Configuration?.Configuration.TryGetValue(al.atn(-1783944576), out EncodedFileName) != true) EncodedFileName = null;
        if (string.IsNullOrWhiteSpace(EncodedFileName))
        {
            m_currImageFile = null;
            BackgroundImage = BackgroundImageManager.BackgroundImage;
        }
        else
        {
            // The temp file is registered in Program.TempFiles, and the download writes into it
            // through OpenWrite.
            var TempFilename = Path.GetTempFileName();
            Program.TempFiles.Add(TempFilename);
            using (var stream = File.OpenWrite(TempFilename))
                m_parent.Connection.ContentConnection.DownloadToStream(pw.Progress, al.atn(-1783944654), null, stream, UtilityFunctions.FromHexString(EncodedFileName), false);
            BackgroundImage = TempFilename;
            m_currImageFile = TempFilename;
            pw.Progress.Status(-1d, tr._(al.atn(-1783944546)));
        }

        UpdateImagePalette();
    }

    /// <summary>
    /// Toggles the lock. Without it, any stale lock is released, the named server lock is acquired
    /// and server state is loaded. With it, pending changes of this item or a selected child are
    /// offered for saving before the lock is released.
    /// </summary>
    public override void PerformAquireLock()
    {
        if (!HasLock)
        {
            try
            {
                if (m_Lock != null)
                    PerformReleaseLock();
                m_Lock = m_parent.Connection.AcquireNamedLock(LockId);
                base.PerformAquireLock();
                ProgressWrapper.RunJob(m_parent.Model.HelperService, tr._(al.atn(-1783944450)), pw => LoadCurrentImage(pw));
            }
            catch (Exception ex)
            {
                PerformReleaseLock();
                // Any failure releases the lock again; a Conflict result gets its own message
                // carrying the server's sub-message.
                if (ex is DMSException disp && disp.Type == RequestResultType.Conflict)
                    ShowError(tr._(al.atn(-1783944484), disp.SubMessage));
                else
                    ShowError(tr._(al.atn(-1783944431), ex.Message));
            }
        }
        else
        {
            var cur = Model.SelectedTreeItem;
            if (IsCandidateOrCandidateIsChild(cur) && cur.HasChanged)
            {
                // A false result means the user cancelled, so the lock is kept; changes still
                // pending after the dialog are rolled back.
                if (!Model.AskForSave(cur, false))
                    return;
                if (cur.HasChanged)
                    cur.PerformRollback();
            }
            PerformReleaseLock();
        }
    }

    /// <summary>
    /// Releases the server lock before the base state; an exception is shown to the user and false
    /// is returned.
    /// </summary>
    public override bool PerformReleaseLock()
    {
        try
        {
            if (m_Lock != null)
            {
                m_Lock.Release(false);
                m_Lock = null;
            }

            return base.PerformReleaseLock();
        }
        catch (Exception ex)
        {
            ShowError(tr._(al.atn(-1783944374), ex.Message));
        }

        return false;
    }

    private void PerformPickNewImage()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog();
        dlg.Filter = tr._(al.atn(-1783944312)) + al.atn(-1783944294);

        dlg.Multiselect  = false;
        dlg.CheckFileExists = true;

        // Only the path is recorded here, and the file is read again at save, so it must still
        // exist then.
        if (dlg.ShowDialog() ?? false)
            ProgressWrapper.RunJob(m_parent.Model.HelperService, tr._(al.atn(-1783944235)), pw =>
            {
                BackgroundImage = m_uploadFile = dlg.FileName;
                m_resetFile        = false;
                UpdateImagePalette();
            });
    }

    /// <summary>
    /// Restores the server state captured by LoadCurrentImage without contacting the server.
    /// </summary>
    public override void PerformRollback()
    {
        m_resetFile        = false;
        m_uploadFile       = null;
        BackgroundImage      = m_currImageFile ?? BackgroundImageManager.BackgroundImage;
        Color              = m_srvColor;
        UpdateImagePalette();
    }

    public override void PerformRevertToDefault()
    {
        m_resetFile    = true;
        m_uploadFile   = null;
        BackgroundImage  = BackgroundImageManager.BackgroundImage;
        Color          = null;
        UpdateImagePalette();
    }

    /// <summary>
    /// Within one progress job, the image is uploaded or removed, the color is written only if it
    /// differs, and then state is reloaded so m_srvColor and m_currImageFile match the server.
    /// </summary>
    public override void PerformSave(bool allowException)
    {
        try
        {
            ProgressWrapper.RunJob(m_parent.Model.HelperService, tr._(al.atn(-1783945178)), pw =>
            {
                if (!string.IsNullOrEmpty(m_uploadFile))
                {
                    using (var stream = File.OpenRead(m_uploadFile))
                        m_parent.Connection.UpdateFile(pw.Progress, al.atn(-1783944654), stream);
                }
                else if (m_resetFile)
                    m_parent.Connection.ContentConnection.RemoveFile(al.atn(-1783944654), true);

                if (m_srvColor != Color)
                {
                    var cfgs = new Dictionary<string, string>();
                    // Colors are written as opaque HTML strings; a null Color writes a null entry.
                    cfgs[al.atn(-1783944541)] = Color.HasValue
                                       ? System.Drawing.ColorTranslator.ToHtml(
                                           System.Drawing.Color.FromArgb(255, Color.Value.R, Color.Value.G,
                                                                         Color.Value.B))
                                       : null;
                    m_parent.Connection.SetConfigurationStrings(cfgs);
                }

                // Reloading clears m_uploadFile and m_resetFile, so the item no longer reports an
                // image change.
                LoadCurrentImage(pw);
            });
        }
        catch (Exception ex)
        {
            if (allowException)
                throw;
            ShowSaveError(ex.Message);
        }
    }

    /// <summary>
    /// Uses the pending upload in preference to the server image; with neither, only the standard
    /// palette remains.
    /// </summary>
    private void UpdateImagePalette()
    {
        if (m_currImageFile == null && m_uploadFile == null)
        {
            m_imgColors = null;
            UpdatePalettes();
            return;
        }

        try
        {
            using (var img = System.Drawing.Image.FromFile(m_uploadFile ?? m_currImageFile))
            {
                // The cast requires a bitmap; any load or cast error drops the image palette
                // without an error message.
                var colors = MeanColorCalculator.CalculateMainColors((System.Drawing.Bitmap)img);
                m_imgColors = ColorPalette.CreateGradientPalette(tr._(al.atn(-1783945213)), new ColorCollection(colors));
            }
        }
        catch
        {
            m_imgColors = null;
        }

        UpdatePalettes();
    }


    private void UpdatePalettes()
    {
        var l = new List<ColorPalette>();
        if (m_imgColors != null)
            l.Add(m_imgColors);
        // The standard palette is always added, after the image palette when one exists.
        l.Add(new CustomPalette(tr._(al.atn(-1783945198)), PredefinedColorCollections.Standard));
        Palettes = new PaletteCollection(tr._(al.atn(-1783945111)), l.ToArray());
    }
}

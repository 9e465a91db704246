/*
 * Keeps per-connection menu background images and highlight colors in the persisted user settings
 * in step with what each connected server announces in its configuration. Initialize resolves the
 * built-in fallback image, prunes settings entries whose file or connection is gone, and
 * subscribes to session, configuration and root-item events. Those events funnel into
 * UpdateConnectionHighlight and UpdateConnectionImage. A changed image is downloaded on the UI
 * dispatcher by UpdateBackgroundImage, and listeners learn of changes through BackgroundChanged
 * and HighlightChanged, raised on thread-pool threads. Access to the two settings lists in the
 * event handlers, lookups and download is serialized on m_lockObj.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorroNix.Properties;
using TorroNix.HomeView;
using MelnoTec.Common;
using MelnoTec.DMS;
using System.Windows.Media;
using System.Windows;
using MelnoTec.Common.Connection.Responses;
using System.Windows.Forms;
using System.IO;

namespace TorroNix
{
  class BackgroundImageManager
  {
    /// <summary>
    /// Key in the server configuration whose value is an HTML-style color string, such as "#336699"
    /// or a named color, parsed with ColorTranslator.FromHtml in UpdateConnectionHighlight.
    /// </summary>
    public const string ConnectionHighlightConfigName = "cfg_connection_highlight";

    /// <summary>
    /// Guards the MenuBackgroundData and ConnectionHighlightData lists in Settings.Default, so
    /// lookups, pruning and updates from event handlers and the dispatcher-run download do not
    /// interleave.
    /// </summary>
    static object m_lockObj = new object();
    /// <summary>
    /// Both events are raised with a null sender on a thread-pool thread, so subscribers that touch
    /// WPF objects have to marshal to the UI thread themselves.
    /// </summary>
    public static event EventHandler<DataEventArgs<SystemConnection>> BackgroundChanged;
    public static event EventHandler<DataEventArgs<SystemConnection>> HighlightChanged;
    /// <summary>
    /// Built-in fallback image path; Initialize replaces it with an absolute path when
    /// Helper.MenuBackground is set.
    /// </summary>
    static string m_systemImage = "res/connection.png";

    /// <summary>
    /// Wires up all event handling, so it has to run before connection changes can update images or
    /// colors. It throws when a configured fallback image file does not exist.
    /// </summary>
    public static void Initialize()
    {
      bool hasChanges = false;

      // set resource image
      if (!String.IsNullOrEmpty(Helper.MenuBackground))
      {
        string file = Helper.MenuBackground;
        // A relative setting is resolved against the executable's folder, for example "img/bg.jpg"
        // becomes "<exe folder>/img/bg.jpg".
        if (!Path.IsPathRooted(file))
          file = UtilityFunctions.PathFileCombine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), file);
        if (!File.Exists(file))
          throw new Exception(tr._("Background image file \"{0}\" not found.", Helper.MenuBackground));
        m_systemImage = file;
      }

      hasChanges = false;
      if (Settings.Default.MenuBackgroundData != null)
      {
        // ToArray takes a snapshot so entries can be removed from the live list inside the loop
        // without the enumerator throwing.
        foreach (var item in Settings.Default.MenuBackgroundData.ToArray())
        {
          // Entries with no file name, or whose image is no longer in the config folder, are
          // dropped before their URIs are even checked.
          if (String.IsNullOrWhiteSpace(item.FileName) || !File.Exists(UtilityFunctions.PathFileCombine(Globals.ConfigFilePath, item.FileName)))
          {
            Settings.Default.MenuBackgroundData.Remove(item);
            hasChanges = true;
            continue;
          }
          foreach (var uri in item.Uris.ToArray())
          {
            try
            {
              // A URI that fails to parse or no longer maps to a known connection is removed; both
              // a null result and any exception fall through to the removal below.
              var conn = ConnectionManager.ConnectionForUri(new Uri(uri), out _);
              if (conn != null)
                continue;
            }
            catch { }
            hasChanges = true;
            item.Uris.Remove(uri);
          }
          // An image no longer referenced by any connection is dropped from settings and its file
          // path is handed to Program.TempFiles instead of being deleted here.
          if (item.Uris.Count == 0)
          {
            hasChanges = true;
            Program.TempFiles.Add(UtilityFunctions.PathFileCombine(Globals.ConfigFilePath, item.FileName));
            Settings.Default.MenuBackgroundData.Remove(item);
          }
        }
      }
      if (Settings.Default.ConnectionHighlightData != null)
      {
        foreach (var item in Settings.Default.ConnectionHighlightData.ToArray())
        {
          try
          {
            // Highlight entries are kept only while their URI still resolves to a connection;
            // parse failures and null lookups both remove the entry.
            var conn = ConnectionManager.ConnectionForUri(new Uri(item.Uri), out _);
            if (conn != null)
              continue;
          }
          catch { }
          hasChanges = true;
          Settings.Default.ConnectionHighlightData.Remove(item);
        }
      }
      // Settings are written once, after both lists are pruned, and only if something was removed.
      if (hasChanges)
        Settings.Default.Save();

      // The root-item events cover connections added or removed later; the loop below wires up the
      // ones that already exist.
      SystemConnection.RootItemAdded += SystemConnectionRootItemAdded;
      SystemConnection.RootItemRemoved += SystemConnectionRootItemRemoved;
      // Only cloud and server connections are watched; a new session or a changed server
      // configuration refreshes both the highlight and the image.
      foreach (var conn in ConnectionManager.GetCloudConnections().Concat(ConnectionManager.GetServers()))
      {
        conn.NewSession += ConnectionNewSession;
        conn.ServerConfigurationChanged += ConnectionServerConfigurationChanged;
      }
    }

    /// <summary>
    /// The highlight is refreshed before the image; both updates return early while the connection
    /// is not connected.
    /// </summary>
    private static void ConnectionServerConfigurationChanged(object sender, EventArgs e)
    {
      UpdateConnectionHighlight(sender as SystemConnection);
      UpdateConnectionImage(sender as SystemConnection);
    }

    static void ConnectionNewSession(object sender, EventArgs e)
    {
      UpdateConnectionHighlight(sender as SystemConnection);
      UpdateConnectionImage(sender as SystemConnection);
    }

    /// <summary>
    /// Unsubscribes the removed connection and purges every settings entry that refers to its URI,
    /// so no image or color stays attached to a connection that is gone.
    /// </summary>
    static void SystemConnectionRootItemRemoved(object sender, DataEventArgs<SystemItems.BaseItem> e)
    {
      var conn = e.Data.Connection;
      conn.NewSession -= ConnectionNewSession;
      conn.ServerConfigurationChanged -= ConnectionServerConfigurationChanged;
      lock (m_lockObj)
      {
        bool hasChanges = false;
        if (Settings.Default.MenuBackgroundData != null)
        {
          foreach (var background in Settings.Default.MenuBackgroundData.ToArray())
          {
            // Uris?. combined with == true skips entries whose Uris list is null instead of
            // throwing.
            if (background.Uris?.Any(a => a == conn.ConnectionUri.ToString()) == true)
            {
              hasChanges = true;
              background.Uris.Remove(conn.ConnectionUri.ToString());
              // As in Initialize, an image left without any URI is removed from settings and its
              // file handed to Program.TempFiles.
              if (background.Uris.Count == 0)
              {
                Program.TempFiles.Add(UtilityFunctions.PathFileCombine(Globals.ConfigFilePath, background.FileName));
                Settings.Default.MenuBackgroundData.Remove(background);
              }
            }
          }
        }
        if (Settings.Default.ConnectionHighlightData != null)
        {
          foreach (var config in Settings.Default.ConnectionHighlightData.ToArray())
          {
            if (config.Uri == conn.ConnectionUri.ToString())
            {
              hasChanges = true;
              Settings.Default.ConnectionHighlightData.Remove(config);
            }
          }
        }
        if (hasChanges)
          Settings.Default.Save();
      }
    }

    static void SystemConnectionRootItemAdded(object sender, DataEventArgs<SystemItems.BaseItem> e)
    {
      // Other connection kinds are ignored, matching the cloud/server filter used in Initialize.
      if (e.Data.Connection.IsCloudConnection || e.Data.Connection.IsServerConnection)
      {
        e.Data.Connection.NewSession += ConnectionNewSession;
      }
    }

    /// <summary>
    /// Returns the full path of the first background entry listing this connection's URI, or null
    /// when none does; URIs are compared in their ToString form.
    /// </summary>
    public static string GetConnectionImage(SystemConnection conn)
    {
      lock (m_lockObj)
      {
        if (Settings.Default.MenuBackgroundData != null)
        {
          foreach (var background in Settings.Default.MenuBackgroundData)
          {
            if (background.Uris?.Any(a => a == conn.ConnectionUri.ToString()) == true)
              return UtilityFunctions.PathFileCombine(Globals.ConfigFilePath, background.FileName);
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Builds an opaque color from the low 24 bits of the stored integer and ignores its alpha
    /// byte: 0x00336699 gives R 0x33, G 0x66, B 0x99 with alpha 255. Returns null when no entry
    /// matches the connection's URI.
    /// </summary>
    public static Color? GetConnectionHighlight(SystemConnection conn)
    {
      lock (m_lockObj)
      {
        if (Settings.Default.ConnectionHighlightData != null)
        {
          var background = Settings.Default.ConnectionHighlightData.FirstOrDefault(a => a.Uri == conn.ConnectionUri.ToString());
          if (background != null)
            return System.Windows.Media.Color.FromArgb(255, (byte)((background.Color >> 16) & 0xFF), (byte)((background.Color >> 8) & 0xFF), (byte)((background.Color >> 0) & 0xFF));
        }
      }
      return null;
    }

    /// <summary>
    /// Reads the color string from the server configuration and adds, updates or removes this
    /// connection's highlight entry to match. A blank or unparsable value counts as no color and
    /// removes the entry. HighlightChanged is raised for every connected call, even when nothing
    /// changed.
    /// </summary>
    public static void UpdateConnectionHighlight(SystemConnection conn)
    {
      if (!conn.Connected)
        return;
      lock (m_lockObj)
      {
        if (!conn.ContentConnection.Configuration.Configuration.TryGetValue(ConnectionHighlightConfigName, out string color))
          color = null;
        if (String.IsNullOrWhiteSpace(color))
          color = null;
        int? colorValue = null;
        try
        {
          if (!String.IsNullOrWhiteSpace(color))
            colorValue = System.Drawing.ColorTranslator.FromHtml(color).ToArgb();
        }
        catch { }
        bool hasChanges = false;
        var config = Settings.Default.ConnectionHighlightData?.FirstOrDefault(a => a.Uri == conn.ConnectionUri.ToString());
        if (config != null)
        {
          if (colorValue == null)
          {
            hasChanges = true;
            Settings.Default.ConnectionHighlightData.Remove(config);
          }
          else if (colorValue != config.Color)
          {
            config.Color = colorValue.Value;
            hasChanges = true;
          }
        }
        else if (colorValue != null)
        {
          config = new HighlightConfig();
          config.Uri = conn.ConnectionUri.ToString();
          config.Color = colorValue.Value;
          if (Settings.Default.ConnectionHighlightData == null)
            Settings.Default.ConnectionHighlightData = new HighlightConfigList();
          Settings.Default.ConnectionHighlightData.Add(config);
        }
        if (hasChanges)
          Settings.Default.Save();
        // The event is queued to the thread pool, so subscribers run off the caller's thread and
        // do not hold up the lock.
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
          HighlightChanged?.Invoke(null, new DataEventArgs<SystemConnection>(conn));
        });
      }
    }

    /// <summary>
    /// Compares the server's "cfg_server_brand_login_screen" value with the Hash saved for this
    /// connection's background. A matching entry means the image is current and nothing more
    /// happens; a differing one loses this connection's URI. A non-blank new value then queues a
    /// download on the UI dispatcher, while a blank one only reports the removal.
    /// </summary>
    public static void UpdateConnectionImage(SystemConnection conn)
    {
      if (!conn.Connected)
        return;
      lock (m_lockObj)
      {
        if (!conn.ContentConnection.Configuration.Configuration.TryGetValue("cfg_server_brand_login_screen", out string uriString))
          uriString = null;
        bool hasChanges = false;
        if (Settings.Default.MenuBackgroundData != null)
        {
          bool found = false;
          foreach (var background in Settings.Default.MenuBackgroundData.ToArray())
          {
            if (background.Uris?.Any(a => a == conn.ConnectionUri.ToString()) == true)
            {
              // Entries shared by several connections lose only this URI; the file and entry stay
              // while any other URI still uses them.
              if (background.Hash != uriString)
              {
                hasChanges = true;
                background.Uris.Remove(conn.ConnectionUri.ToString());
                if (background.Uris.Count == 0)
                {
                  Program.TempFiles.Add(UtilityFunctions.PathFileCombine(Globals.ConfigFilePath, background.FileName));
                  Settings.Default.MenuBackgroundData.Remove(background);
                }
              }
              else
                found = true;
            }
          }
          if (hasChanges)
            Settings.Default.Save();
          // no change needed
          if (found)
            return;
        }
        // no change
        if (String.IsNullOrWhiteSpace(uriString))
        {
          if (hasChanges)
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
              BackgroundChanged?.Invoke(null, new DataEventArgs<SystemConnection>(conn));
            });
          return;
        }
        // BeginInvoke queues the download on the dispatcher and returns at once, so the download
        // runs later, after this lock has been released.
        MainActions.Dispatcher.BeginInvoke((Action)delegate
        {
          UpdateBackgroundImage(conn, uriString);
        });
      }
    }

    /// <summary>
    /// Downloads the image named by the server value into a fresh file in the config folder, makes
    /// it the only background entry for this connection and raises BackgroundChanged. A failed
    /// download deletes the partial file, logs the exception and leaves settings untouched.
    /// </summary>
    static void UpdateBackgroundImage(SystemConnection conn, string hash)
    {
      // The filename-safe value is used both in the file name and, through FromHexString, as an
      // argument to the download, and it is what gets stored as the entry's Hash.
      hash = UtilityFunctions.SaveUserFilename(hash);
      var newFile = "Background_" + hash + ".jpg";
      var no = 1;
      // Picks a name not yet on disk: if Background_x.jpg exists, Background_x_2.jpg is tried,
      // then Background_x_3.jpg and so on.
      while (File.Exists(UtilityFunctions.PathFileCombine(Globals.ConfigFilePath, newFile)))
      {
        no++;
        newFile = "Background_" + hash + "_" + no.ToString() + ".jpg";
      }

      // Checked again because the dispatcher can run this after the connection has dropped.
      if (!conn.Connected)
        return;
      try
      {
        // File.OpenWrite does not truncate an existing file, but the loop above ensures the name
        // is new.
        using (var stream = File.OpenWrite(UtilityFunctions.PathFileCombine(Globals.ConfigFilePath, newFile)))
          conn.ContentConnection.DownloadToStream(Singleton<DummyProgressStatus>.Instance, "resources", null, stream, UtilityFunctions.FromHexString(hash), false);
      }
      catch (Exception ex)
      {
        try { File.Delete(UtilityFunctions.PathFileCombine(Globals.ConfigFilePath, newFile)); } catch { }
        Logging.WriteException(ex);
        return;
      }
      lock (m_lockObj)
      {
        if (Settings.Default.MenuBackgroundData == null)
          Settings.Default.MenuBackgroundData = new BackgroundConfigList();
        // Removes this connection's URI from every older entry first, so after this call the URI
        // appears only in the new entry.
        foreach (var background in Settings.Default.MenuBackgroundData.ToArray())
        {
          if (background.Uris?.Any(a => a == conn.ConnectionUri.ToString()) == true)
          {
            background.Uris.Remove(conn.ConnectionUri.ToString());
            if (background.Uris.Count == 0)
            {
              Program.TempFiles.Add(UtilityFunctions.PathFileCombine(Globals.ConfigFilePath, background.FileName));
              Settings.Default.MenuBackgroundData.Remove(background);
            }
          }
        }
        var newBackground = new BackgroundConfig();
        newBackground.FileName = newFile;
        newBackground.Hash = hash;
        newBackground.Uris.Add(conn.ConnectionUri.ToString());
        Settings.Default.MenuBackgroundData.Add(newBackground);
        Settings.Default.Save();
      }

      System.Threading.ThreadPool.QueueUserWorkItem(_ =>
      {
        BackgroundChanged?.Invoke(null, new DataEventArgs<SystemConnection>(conn));
      });
    }

    /// <summary>
    /// Uses the image of the first cloud or server connection that ConnectionManager reports as the
    /// global settings connection, falling back to BackgroundImage when there is no such connection
    /// or it has no image.
    /// </summary>
    public static string DefaultBackgroundImage
    {
      get
      {
        var conn = ConnectionManager.GetCloudConnections().Concat(ConnectionManager.GetServers()).FirstOrDefault(a => ConnectionManager.IsGlobalSettingsConnection(a));
        if (conn != null)
          return GetConnectionImage(conn) ?? BackgroundImage;
        return BackgroundImage;
      }
    }

    public static string BackgroundImage
    {
      get
      {
        return m_systemImage;
      }
    }
  }

  /// <summary>
  /// Serializable so lists of it can be stored in user settings. Hash holds the filename-safe
  /// server value the image was downloaded for, FileName is relative to Globals.ConfigFilePath, and
  /// Uris lists every connection using the image.
  /// </summary>
  [Serializable]
  public class BackgroundConfig
  {
    public List<string> Uris { get; set; } = new List<string>();
    public string Hash { get; set; }
    public string FileName { get; set; }
  }

  [Serializable]
  public class BackgroundConfigList : System.Collections.Generic.List<BackgroundConfig>
  {
  }
}

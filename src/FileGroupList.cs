/*
 * Holds the entries of a file group and unpacks the group, with its main file, into a target
 * directory. The constructor looks up the main file through the connection and wraps each group
 * data record in an entry that points back to this list. ExtractTo first checks every entry and
 * the main file and stops with an error box before touching the disk. Each one is mapped by its
 * file name either to the live file (edit case) or to a stored server version. If asked, an
 * existing target is then moved aside, and every item is written into the target with progress. On
 * success the moved-aside path is queued for later deletion; on failure the finally block moves it
 * back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using DevExpress.Mvvm;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Lowlevel;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Utils;
using MelveVo;
using TorroNix.SystemItems;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Common;
using System.IO.Packaging;
using MelveVo.Controllertypen;

namespace TorroNix
{
	/// <summary>
	/// Die Liste von Datei-Gruppeneinträgen.
	/// </summary>
	internal class FileGroupList : List<FileGroupItem>
	{
		private SystemConnection connection;
		public SystemConnection Connection
		{
			get { return connection; }
			private set { connection = value; }
		}

		private FileItem parentFile;
		public FileItem ParentFile
		{
			get { return parentFile; }
			private set { parentFile = value; }
		}

		private CKVersion parentVersion;
		public CKVersion ParentVersion
		{
			get { return parentVersion; }
			private set { parentVersion = value; }
		}

		/// <summary>
		/// Enthält alle nötigen Informationen für eine Datei-Gruppe.
		/// </summary>
		public FileGroupList(SystemConnection connection, string parentId, string parentVersion, GroupData[] data)
		{
			Connection = connection;
			// The `as` cast gives null when the id is unknown or the item is not a file, and the
			// check below rejects that case.
			ParentFile = Connection.GetItem(parentId) as FileItem;
			// A zero main-file version later means the live main file is extracted instead of a
			// stored version.
			ParentVersion = new CKVersion(parentVersion);
			if (ParentFile == null)
			{
				throw new Exception("Dateigruppe kann aufgrund fehlender oder falscher ID_DATEI nicht geöffnet werden (nichts gefunden).");
			}
			// Null data gives an empty group, so only the main file would be extracted.
			if (data != null)
			{
				foreach (var d in data)
				{
					Add(new FileGroupItem(this, d));
				}
			}
		}

		/// <summary>
		/// Entpacken der geöffneten Datei-Gruppe in ein zu bestimmendes Zielverzeichnis.
		/// </summary>
		/// <param name="pwin">Übergeordnetes Anzeigefenster.</param>
		public bool ExtractTo(IParentWindow pwin, IProgressStatus progress, string dstDir, bool renameDir, bool readOnly)
		{
			// Maps each target file name to the item written under it; the keys catch name
			// clashes. Values are FileItem or VersionItem and are later cast to IActionItem for
			// size and extraction.
			var extractNames = new Dictionary<string, BaseItem>();

			// Trimming lets the rename suffix attach to the folder name itself, e.g. "C:\Work\"
			// becomes "C:\Work", later moved to "C:\Work__#00042#".
			dstDir = dstDir.TrimEnd(Path.DirectorySeparatorChar);
			foreach (FileGroupItem item in this)
			{
				if ((item.Data.Flags & SubfileFlags.SubFileTooBig) == SubfileFlags.SubFileTooBig)
				{
					Message.ErrorBox(pwin, tr._("Unterdatei mit ID_DATEI={0} ist zu groß für Export. Bitte mit Dateibrowser exportieren!", item.Data.SubfileId));
					return false;
				}
				if (item.Data.Deleted.HasValue)
				{
					// Deleted entries are only tolerated in read-only mode, where they are simply
					// left out.
					if (readOnly) continue;
					Message.ErrorBox(pwin, tr._("Unterdatei '{0}' nicht in Dokumentenverwaltung vorhanden. Bereich zum Bearbeiten innerhalb einer Gruppe muss von 'sonstige' in 'DMS' umgestellt werden!", item.Data.LastName));
					return false;
				}
				if (item.FileItem == null)
				{
					Message.ErrorBox(pwin, tr._("Unterdatei '{0}' nicht vorhanden.", item.Data.SubfileId));
					return false;
				}

				// Info is loaded on demand so that CanOpen, CanCheckout and MaxVersion below are
				// filled.
				if (!item.FileItem.HasInfo) item.FileItem.UpdateInfo(false);

				if (!item.FileItem.CanOpen)
				{
					Message.ErrorBox(pwin, tr._("Unterdatei '{0}' steht nicht zur Bearbeitung zur Verfügung.", item.FileItem.Name));
					return false;
				}
				if (extractNames.ContainsKey(item.FileName))
				{
					Message.ErrorBox(pwin, tr._("Unterdatei '{0}' darf nicht mehrfach in der Datei-Gruppe vorkommen!", item.FileName));
					return false;
				}

				//Edit?
				if ((item.Data.Flags & SubfileFlags.Edit) == SubfileFlags.Edit || item.FileItem.MaxVersion.IsZero)
				{
					if (!readOnly && !item.FileItem.CanCheckout)
					{
						Message.ErrorBox(pwin, tr._("Unterdatei '{0}' steht nicht zum Auschecken zur Bearbeitung zur Verfügung.", item.FileItem.Name));
						return false;
					}
					// The Edit flag is written back into the entry's data and stays set even if a
					// later check fails.
					item.Data.Flags |= SubfileFlags.Edit;
					extractNames[item.FileName] = item.FileItem;
				}
				else
				{
					var version = item.Data.SubfileVersion;
					// LatestVersion is resolved once: the flag is cleared and SubfileVersion is
					// pinned to the current MaxVersion as a three-field string, so the data now
					// names a fixed version.
					if ((item.Data.Flags & SubfileFlags.LatestVersion) == SubfileFlags.LatestVersion)
					{
						item.Data.Flags &= ~SubfileFlags.LatestVersion;
						version = item.Data.SubfileVersion = item.FileItem.MaxVersion.ToString(3);
					}
					try
					{
						//Dieselbe Version, die im Server im Read-Only-Ordner vorhanden ist in
						//den normalen Ordner entpacken (ohne Read-Only)
						//Weil versionItem bei Rechteklick immer das Read-Only-Flag in CanOpen-Funktion hat. 
						var versionInfo = Connection.GetVersion(item.Data.SubfileId, version, false);
						// Any failure fetching the version info ends the whole extraction with an
						// error.
						extractNames[item.FileName] = new VersionItem(Connection, versionInfo, item.FileItem);
					}
					catch (Exception ex)
					{
						Message.ErrorBox(pwin, tr._("Unterdatei '{0}' V.{1} steht nicht zur Bearbeitung zur Verfügung.\n{2}", item.FileName, CKVersion.ToString(version, Connection.Configuration.DisplayedVersionFields), ex.Unwrap().Message));
						return false;
					}
				}
			}

			// Read-only mode needs the main file to be openable; edit mode needs it to be
			// checkable-out.
			if (!ParentFile.HasInfo) ParentFile.UpdateInfo(false);

			if (readOnly && !ParentFile.CanOpen)
			{
				Message.ErrorBox(pwin, tr._("Hauptdatei '{0}' steht nicht zur Bearbeitung zur Verfügung.", ParentFile.FileName));
				return false;
			}
			if (!readOnly && !ParentFile.CanCheckout)
			{
				Message.ErrorBox(pwin, tr._("Hauptdatei '{0}' steht nicht zum Bearbeiten zur Verfügung.", ParentFile.FileName));
				return false;
			}
			// Stops a sub file and the main file from writing to the same target name.
			if (extractNames.ContainsKey(ParentFile.FileName))
			{
				Message.ErrorBox(pwin, tr._("Unterdatei '{0}' darf nicht mehrfach in der Datei-Gruppe vorkommen!", ParentFile.FileName));
				return false;
			}

			if (ParentVersion.IsZero)
			{
				extractNames[ParentFile.FileName] = ParentFile;
			}
			else
			{
				try
				{
					var versionInfo = Connection.GetVersion(ParentFile.Id, ParentVersion.ToString(3), false);
					extractNames[ParentFile.FileName] = new VersionItem(Connection, versionInfo, ParentFile);
				}
				catch (Exception ex)
				{
					Message.ErrorBox(pwin, tr._("Hauptdatei '{0}' V.{1} steht nicht zur Bearbeitung zur Verfügung.\n{2}", ParentFile.FileName, ParentVersion.ToString(Connection.Configuration.DisplayedVersionFields), ex.Unwrap().Message));
					return false;
				}
			}

			// Holds the path the old target was moved to; while non-null, the finally block treats
			// the run as failed and restores it.
			String tempOldDir = null, tempOldFile = null;

			//Wir müssen was umbenennen?
			if (Directory.Exists(dstDir) && renameDir && Directory.GetFileSystemEntries(dstDir).Length > 0)
			{
				var maxTries = 0;
				var newDir = string.Empty;
				do
				{
					// The suffix is a random number from 0 to 65534 padded to five digits, e.g. 42
					// gives "__#00042#". Up to 1000 names are tried before giving up.
					newDir = dstDir + @"__" + string.Format(@"#{0:d5}#", new Random().Next(0, 65535));
					if (++maxTries > 1000)
					{
						Message.ErrorBox(pwin, tr._("Das zu kopierende Verzeichnis existiert bereits als Auswahl des Users, versuchte aber, es für die Ablage der Gruppen-Dateien im Dateisystem umzubenennen - Namenskonflikt beim Umbenennen."));
						return false;
					}
				}
				while (Directory.Exists(newDir));
				try { Directory.Move(dstDir, newDir); }
				catch (Exception ex)
				{
					Message.Error(pwin, ErrorCategory.DIRECTORY_RENAME, ex, null, tr._("Vorhandenes Verzeichnis \"{0}\" konnte nicht umbenannt werden\nErgebnis:\n{1}", dstDir, ex.Unwrap().Message));
					return false;
				}
				tempOldDir = newDir;
			}
			else if (File.Exists(dstDir) && renameDir)
			{
				var maxTries = 0;
				var newFile = string.Empty;
				do
				{
					// When the target path is a file, the suffix goes before the extension, e.g.
					// "group.dat" becomes "group__#00042#.dat".
					newFile = Path.Combine(Path.GetDirectoryName(dstDir) ?? string.Empty, Path.GetFileNameWithoutExtension(dstDir) + @"__" + string.Format(@"#{0:d5}#", new Random().Next(0, 65535)) + Path.GetExtension(dstDir));
					if (++maxTries > 1000)
					{
						Message.ErrorBox(pwin, tr._("Die zu kopierenden Datei-Gruppen-Dateien existieren bereits als Auswahl des Users, versuchte aber, sie für die Ablage der Gruppen-Dateien im Dateisystem umzubenennen - Namenskonflikt beim Umbenennen."));
						return false;
					}
				}
				while (File.Exists(newFile));
				try { File.Move(dstDir, newFile); }
				catch (Exception ex)
				{
					Message.Error(pwin, ErrorCategory.FILE_LOCKED, ex, null, tr._("Vorhandenes Verzeichnis \"{0}\" konnte nicht umbenannt werden\nErgebnis:\n{1}", dstDir, ex.Unwrap().Message));
					return false;
				}
				tempOldFile = newFile;
			}

			//Zielverzeichnis existiert noch nicht? ==> Muss angelegt werden!
			if (!Directory.Exists(dstDir))
			{
				try
				{
					Directory.CreateDirectory(dstDir);
				}
				catch (Exception ex)
				{
					Message.Error(pwin, ErrorCategory.DIRECTORY_CREATE, ex, null, tr._("Zielverzeichnis \"{0}\" konnte nicht angelegt werden\nErgebnis:\n{1}", dstDir, ex.Unwrap().Message));
					return false;
				}
			}

			// Every return inside this try leaves tempOldDir or tempOldFile set unless the success
			// path cleared it, which drives the restore in finally.
			try
			{
				string includedFile = string.Empty;
				int i = 0;
				// Counts the files about to be overwritten; includedFile keeps the last one found,
				// for the single-file wording of the question.
				foreach (string extractName in extractNames.Keys)
				{
					if (File.Exists(UtilityFunctions.PathFileCombine(dstDir, extractName)))
					{
						includedFile = extractName;
						++i;
					}
				}

				//Mit Benutzer klären 
				if (i > 0)
				{
					if (Message.Question(pwin, tr.P_("Datei \"{0}\" ist im Zielverzeichnis bereits vorhanden und wird übergeschrieben.\nSoll der Vorgang fortgesetzt werden?", "Es sind {1} Dateien im Zielverzeichnis bereits vorhanden und werden übergeschrieben.\nSoll der Vorgang fortgesetzt werden?", i, includedFile, i)) != MessageBoxResult.Yes)
					{
						return false;
					}
				}

				// The sum is clamped to at least 1 so the percentage maths below never divides by
				// zero when all sizes are zero.
				long totalSize = Math.Max(extractNames.Values.Cast<IActionItem>().Sum(a => a.Size), 1);
				long copySize = 0;

				foreach (var extractName in extractNames)
				{
					var actionItem = (IActionItem)extractName.Value;
					// Each file gets a slice of the progress bar in proportion to its size. For
					// example, sizes 300 and 700 give ranges 0–30 and 30–100.
					using (var subprogress = progress.GetProgressRange(((copySize * 100) / totalSize), (((copySize + actionItem.Size) * 100) / totalSize), tr._("Entpacke Datei \"{0}\" aus der Datei-Gruppe ...", extractName.Key)))
					{
						var destinationPath = UtilityFunctions.PathFileCombine(dstDir, extractName.Key);
						try
						{
							if (File.Exists(destinationPath))
							{
								try
								{
									var attr = File.GetAttributes(destinationPath);
									// A read-only flag left by an earlier read-only extraction
									// would make the FileMode.Create open below fail.
									attr &= ~FileAttributes.ReadOnly; //Aus Read-Only-Verzeichnis Zielverzeichnis versucht zu löschen --> Flag Read-Only entfernen 
									File.SetAttributes(destinationPath, attr);
								}
								catch (Exception)
								{ /* evtl. Dateistatus nicht modifizierbar, aber ignorieren */}
							}

							// FileMode.Create truncates any existing file before the stream is
							// filled.
							using (var fstream = new FileStream(destinationPath, FileMode.Create))
							{
								Connection.ExtractToStream(subprogress, extractName.Value, fstream, false);
							}
						}
						catch (IOException ex)
						{
							Logging.WriteException(ex);
							Message.ErrorBox(pwin, tr._("Fehler beim Reservieren der Datei\n{0}!\n{1}", destinationPath, ex.Message));
							return false;
						}
						catch (Exception ex)
						{
							Message.Error(pwin, ErrorCategory.FILE_WRITE, ex, null, tr._("Datei \"{0}\" konnte nicht entpackt werden\nVermutlich steht das Ziel nicht zur Verfügung\nErgebnis:\n{1}", extractName.Key, ex.Unwrap().Message));
							return false;
						}

						// set readonly, if version or readonly mode
						if ((actionItem.IsVersion) || (readOnly))
						{
							try
							{
								//Datei ist eine Unterversion aus Read-Only-Verzeichnis auf Server, aber muss im normalen Archiv Verzeichnis eine normale (beschreibbare) Datei mit Flag Read-Only angelegt werden
								//(Gruppenmigration von Version zu Version, Aufruf von Kontextmenüpunkt Versionen aus Hauptdatei)
								//Oder: Verzeichnis/Datei wurde mit readOnly-Modus geöffnet. 
								var attr = File.GetAttributes(destinationPath);
								attr |= FileAttributes.ReadOnly;
								File.SetAttributes(destinationPath, attr);
							}
							catch (Exception)
							{ /* evtl. Dateistatus nicht modifizierbar, aber ignorieren */}
						}
						copySize += actionItem.Size;
					}
				}

				//Wenn wir ein tempOldDir haben, wird es zum späteren Löschen vorgemerkt...
				if (tempOldDir != null)
				{
					Program.TempPaths.Add(tempOldDir);
					tempOldDir = null; //cleanup
				}
				//Wenn wir ein tempOldFile haben, wird es zum späteren Löschen vorgemerkt...
				if (tempOldFile != null)
				{
					Program.TempFiles.Add(tempOldFile);
					tempOldFile = null; //cleanup
				}

				progress.Status(100, tr._("Entpacken der Datei-Gruppen-Dateien aus der Datei-Gruppe abgeschlossen."));
				return true;
			}
			finally
			{
				// Falls Operation fehlgeschlagen, werden files/directories die zuvor bereits umbenannt worden sind zurück-umbenannt 
				if (tempOldDir != null)
				{
					try
					{
						Directory.Delete(dstDir, true);
						Directory.Move(tempOldDir, dstDir);
					}
					catch { }
				}
				// The target was created as a directory over the moved file's old path, so it is
				// deleted recursively before the file is moved back.
				if (tempOldFile != null)
				{
					try
					{
						Directory.Delete(dstDir, true);
						File.Move(tempOldFile, dstDir);
					}
					catch { }
				}
			}
		}
	}
}

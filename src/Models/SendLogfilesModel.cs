using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DevExpress.Mvvm;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using DevExpress.Mvvm.DataAnnotations;
using MelnoTec.DMS.ClientPlugin.API;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using TorroNix.Mail;

#if ATAPIXLIB
#pragma warning disable IDE0019
#pragma warning disable IDE1006
#endif

namespace TorroNix.Models
{
	internal class SendLogfilesModel : DevExpress.Mvvm.ViewModelBase
	{
		private DirectoryInfo m_logFileDirectory;
		private IParentWindow m_parentWindow;

		#region Construction
		public SendLogfilesModel(IParentWindow pwin, string directory)
		{
			if (!Directory.Exists(directory))
				throw new ArgumentException();

			this.m_logFileDirectory = new DirectoryInfo(directory);
			this.m_parentWindow = pwin;
			this.AvailableLogs = GetLogFileList();
		}
		#endregion

		#region GetService
		public IHelperService HelperService
		{
			get { return base.GetService<IHelperService>(); }
		}
		#endregion

		#region Ctrl: AvailableLogs
		public List<LogFileSelectionItem> AvailableLogs
		{
			get { return this.GetValue<List<LogFileSelectionItem>>("AvailableLogs"); }
			set { this.SetValue<List<LogFileSelectionItem>>(value, "AvailableLogs"); }
		}
		#endregion

		#region SelectAll
		[CommandAttribute()]
		public void SelectAll()
		{
			this.AvailableLogs.ForEach(lsi => lsi.MarkedForExport = true);
		}
		public bool CanSelectAll()
		{
			return this.AvailableLogs?.Any(a => a.MarkedForExport == false) ?? false;
		}
		#endregion

		#region DeselectAll
		[CommandAttribute()]
		public void DeselectAll()
		{
			this.AvailableLogs.ForEach(lsi => lsi.MarkedForExport = false);
		}
		public bool CanDeselectAll()
		{
			return this.AvailableLogs?.Any(a => a.MarkedForExport) ?? false;
		}
		#endregion

		#region SendLogFiles
		[CommandAttribute()]
		public void SendLogFiles()
		{
			MailTo mt = new MailTo();
			foreach (LogFileSelectionItem logFile in this.AvailableLogs.Where(a => a.MarkedForExport))
				mt.AddAttachment(logFile.FullPath);

			string product = UtilityFunctions.ApplicationProduct;
			string path = Assembly.GetExecutingAssembly().Location;
			string version = UtilityFunctions.ApplicationVersion;

			StringBuilder sb = new StringBuilder();

			sb.Append("Hallo Entwicklungsabteilung,");
			sb.Append("\r\n\r\n");

			sb.Append("Anfang des Logs");
			sb.Append("\r\n");

			if (!string.IsNullOrEmpty(product))
			{
				sb.AppendFormat("Product: {0}", product);
				sb.Append("\r\n");
			}

			if (!string.IsNullOrEmpty(path))
			{
				sb.AppendFormat("Assembly: {0}", path);
				sb.Append("\r\n");
			}

			if (!string.IsNullOrEmpty(version))
			{
				sb.AppendFormat("Version: {0}", version);
				sb.Append("\r\n");
			}

			sb.Append("\r\n");

			sb.AppendFormat(Environment.OSVersion.ToString());
			sb.Append("\r\n");

			sb.AppendFormat("CLR version: " + Environment.Version.ToString());
			sb.Append("\r\n");

			sb.Append("\r\n");

			sb.Append("DMS-Plugin: ");

			try
			{
				string name;
				CKVersion version2;
				if (!OfficePlugin.FindPlugin(out name, out version2))
				{
					sb.Append("n/a");
					sb.Append("\r\n");
				}
				else
				{
					sb.Append("\r\n");
					sb.AppendFormat("Assembly: {0}", name);
					sb.Append("\r\n");
					if (version2 != CKVersion.Zero)
					{
						sb.AppendFormat("Version: {0}", version2.ToString(1));
						sb.Append("\r\n");
					}
				}
			}
			catch
			{
				sb.Append("n/a");
				sb.Append("\r\n");
			}

			sb.Append("Ende des Logs");
			sb.Append("\r\n");

			try
			{
				mt.SendMail("logs@vendor.example", sb.ToString(), true);
			}
			catch (MAPIException y)
			{
				Logging.WriteException(y);
				Message.Error(this.m_parentWindow, ErrorHelperContentID.CLOSE_MAIL_BEFORE_SEND_LOGFILES,
					y, comment: tr._("Failed to send mail: {0}", y.Message));
			}
			catch (Exception y)
			{
				Exception x = y;
				if (x.Is<System.Runtime.InteropServices.COMException>())
				{
					for (; x?.InnerException != null; x = x.InnerException) ;
				}
				Logging.WriteException(x);
				string[] array = new string[]
				{
					"+1.049587"
				};
				string value = x.HResult.ToString("G");
				if (!array.Contains(value))
				{
					string s = string.Empty;
					string message = x?.Message;
					if (string.IsNullOrWhiteSpace(message))
						s = tr._("Failed to send mail. Please check if Outlook is available");
					else
						s = tr._("Failed to send mail: {0}", message);
					Message.ErrorBox(this.m_parentWindow, s);
				}
			}

			this.HelperService?.CloseWindow();
		}
		public bool CanSendLogFiles()
		{
			return this.AvailableLogs?.Any(a => a.MarkedForExport) ?? false;
		}
		#endregion

		private List<LogFileSelectionItem> GetLogFileList()
		{
			FileInfo[] files = null;
			var result = new List<LogFileSelectionItem>();
			try
			{
				files = this.m_logFileDirectory.GetFiles("Log*");
			}
			catch (Exception x)
			{
				Logging.WriteException(x);
			}

			if (files == null || !files.Any())
				return result;

			string today = DateTime.Now.ToString("yyyyMMdd");

			foreach (FileInfo i in files)
			{
				result.Add(new LogFileSelectionItem
				{
					FileName = i.Name,
					Directory = this.m_logFileDirectory.FullName,
					LastWriteTime = i.LastWriteTime,
					MarkedForExport = i.Name.Contains(today),
				});

				result.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
			}

			return result;
		}
	}

}

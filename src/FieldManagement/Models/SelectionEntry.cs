/*
 * One editable entry of a selection list, holding its text, image name and position. The
 * constructor records the starting values. HasChanges is true for a new entry, or once any of the
 * three differs from what it started with.
 */
using DevExpress.Mvvm;

namespace TorroNix.FieldManagement.Models
{
	public class SelectionEntry : ViewModelBase
	{
		private string m_InitialText;
		private string m_InitialImageName;
		private int m_initialPosition;
		private bool m_isNew;

		internal SelectionEntry(string text, string imageName, bool isNew, int position)
		{
			Text = text;
			ImageName = imageName;
			Position = position;
			m_isNew = isNew;
			m_InitialText = text;
			m_InitialImageName = imageName;
			m_initialPosition = position;
		}

		public string Text
		{
			get { return GetValue<string>(); }
			set
			{
				SetValue(value);
			}
		}

		public string ImageName
		{
			get { return GetValue<string>(); }
			set
			{
				SetValue(value);
			}
		}
		/// <summary>
		/// A plain property, so unlike Text and ImageName it raises no change notification.
		/// </summary>
		internal int Position { get; set; }

		internal bool HasChanges
		{
			get { return m_isNew || m_initialPosition != Position || m_InitialText != Text || m_InitialImageName != ImageName; }
		}
	}
}

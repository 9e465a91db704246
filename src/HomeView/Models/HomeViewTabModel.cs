/*
 * Presents a HomeViewModel as a fixed tab whose title and highlight follow the model's selected
 * content. Setting Model moves a weak property-changed subscription from the old model to the new
 * one, so the tab tracks SelectedContent without keeping either model alive. A weak subscription
 * to the background image manager's static highlight event refreshes the highlight properties.
 * Close always succeeds at once, and the favorite, focus and activation members do nothing.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using MelnoTec.DMS.Client.HomeView;
using DevExpress.Mvvm;

namespace TorroNix.HomeView.Models
{
	class HomeViewTabModel : ViewModelBase, ITabModel
	{
		public HomeViewTabModel()
		{
			// A null source subscribes to the static event. The weak manager lets this tab be
			// collected while it is still subscribed.
			WeakEventManager<BackgroundImageManager, DataEventArgs<SystemConnection>>.AddHandler(null, nameof(BackgroundImageManager.HighlightChanged), HighlightChanged);
		}

		private void HighlightChanged(object sender, DataEventArgs<SystemConnection> e)
		{
			RaisePropertiesChanged(nameof(HasHighlight), nameof(HighlightColor));
		}

		public string Title
		{
			get { return GetProperty(() => Title); }
			set { SetProperty(() => Title, value); }
		}

		public string Id => Model?.Id;
		public string Type => "HomeView";
		public bool IsFixed => true;
		public string IconName => DmsImage.Icon_16x16_home;
		public HomeViewModel Model
		{
			get { return GetProperty(() => Model); }
			set
			{
				var oldModel = Model;
				// The old model is captured before SetProperty, and handlers move only when the
				// value actually changed.
				if(SetProperty(() => Model, value))
				{
					if(oldModel != null)
					{
						PropertyChangedEventManager.RemoveHandler(oldModel, ModelPropertyChanged, string.Empty);
					}
					if(value != null)
					{
						Title = Model?.SelectedContent?.Name;
						PropertyChangedEventManager.AddHandler(value, ModelPropertyChanged, string.Empty);
					}
					else
					{
						Title = string.Empty;
					}
				}
			}
		}

		private void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if(e.PropertyName == nameof(Model.SelectedContent))
			{
				Title = Model?.SelectedContent?.Name;
				RaisePropertiesChanged(nameof(HasHighlight), nameof(HighlightColor));
			}
		}

		public Task<bool> Close()
		{
			return Task.FromResult(true);
		}

		public void OnWindowManagerClosing()
		{
			Model?.Close();
		}

		public bool CanBeFavorite => false;
		public bool IsFavorite
		{
			get => false;
			set { }
		}

		public bool HasHighlight => Model?.SelectedContent?.HighlightColor != null;
		/// <summary>
		/// HighlightColor falls back to white when nothing is highlighted, so use HasHighlight to
		/// tell white apart from no highlight.
		/// </summary>
		public System.Windows.Media.Color HighlightColor => Model?.SelectedContent?.HighlightColor ?? System.Windows.Media.Colors.White;

		public void SaveFocus(){}
		public void RestoreFocus(){}
		public void OnActivated(){}
	}
}

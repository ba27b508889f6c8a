/*
 * Holds a tab's title and its normal and selected images for WPF data binding. Each setter ignores
 * a value equal to the current one; otherwise it stores the value and raises PropertyChanged with
 * that property's name so bound views refresh.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace midaRia
{
    public class TabHeader : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private string title;
		private ImageSource imageSource;
		private ImageSource selectedImageSource;

		public string Title
		{
			get
			{
				return title;
			}
			set
			{
				if (title == value) return;
				title = value;
				FirePropertyChangedEvent("Title");
			}
		}

		public ImageSource ImageSource
		{
			get
			{
				return imageSource;
			}
			set
			{
				if (imageSource == value) return;
				imageSource = value;
				FirePropertyChangedEvent("ImageSource");
				// SelectedImageSource stands in for it while no selected image is set.
				if (selectedImageSource == null) FirePropertyChangedEvent("SelectedImageSource");
			}
		}

		public ImageSource SelectedImageSource
		{
			get
			{
				// When no selected image is set, the normal image is returned in its place.
				if (selectedImageSource == null)
				{
					return imageSource;
				}
				else
				{
					return selectedImageSource;
				}
			}
			set
			{
				if (selectedImageSource == value) return;
				selectedImageSource = value;
				FirePropertyChangedEvent("SelectedImageSource");
			}
		}

		protected void FirePropertyChangedEvent(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}

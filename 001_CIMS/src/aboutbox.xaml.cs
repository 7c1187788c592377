/*
 * Shows an about window that loads two logo images from the Assets path when it is built, and lets
 * the caller fill in the build-information text afterwards.
 */
namespace CIMS
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media.Imaging;

	public partial class AboutBox : Window
	{
		public AboutBox()
		{
			InitializeComponent();

			m_pelnodex_logo_image.Source = new BitmapImage(new Uri(@"/Assets/PELNODEX_logo2.png", UriKind.Relative));
			m_mirevio_logo_image.Source = new BitmapImage(new Uri(@"/Assets/MIREVIO_color_HighResolutionSmall.png", UriKind.Relative));
		}

		public void SetBuildInformation(string info)
		{
			m_build_info.Text = info;
		}
	}
}

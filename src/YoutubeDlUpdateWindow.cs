/*
 * Dialog that offers an update. Its two text blocks are format strings from the markup, filled
 * with the current and latest versions, and Update or Postpone closes it with DialogResult set to
 * true or false.
 */
using System;
using System.Windows;

namespace Keppi
{
	public partial class YoutubeDlUpdateWindow : PerMonitorDPIAwareWindow
	{
		public YoutubeDlUpdateWindow(Version currentVersion, Version latestVersion)
		{
			InitializeComponent();

			textBlock.Text = String.Format(textBlock.Text, currentVersion);
			textBlock1.Text = String.Format(textBlock1.Text, latestVersion);
		}

		public void Update(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
			e.Handled = true;
		}

		public void Postpone(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
			e.Handled = true;
		}
	}
}

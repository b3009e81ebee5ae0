/*
 * Dialog that asks for a URL. Constructing it starts YoutubeDlUpdater.CheckForUpdate, Open and
 * Close set DialogResult to true or false before closing, and URL parses the text box afresh on
 * each read.
 */
using System;
using System.Windows;
using Keppi.Network;

namespace Keppi
{
	public partial class OpenURLWindow : PerMonitorDPIAwareWindow
	{
		public Uri URL
		{
			get { return new Uri(textBox.Text); }
		}

		public OpenURLWindow() : base()
		{
			InitializeComponent();
			YoutubeDlUpdater.CheckForUpdate();
		}

		public void Open(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
			e.Handled = true;
		}

		public void Close(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
			e.Handled = true;
		}
	}
}

/*
 * Modal progress window whose Result dictionary collects the key/value output of a background
 * task; Cancel, or the task finishing, closes it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Ud700Dali
{
	/// <summary>
	/// Interaction logic for CommMessage.xaml
	/// </summary>

	public partial class CommMessage: Window
	{
		public Dictionary<string, Object> Result = new Dictionary<string,object>();

		public CommMessage()
		{
			InitializeComponent();
		}

		private void cancelButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}

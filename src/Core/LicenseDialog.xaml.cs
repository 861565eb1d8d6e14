/*
 * Shows and edits the license held in settings. The view model wraps a License that loads and
 * validates the serial number and key when created. Each changed entry re-validates and raises
 * change notifications so IsValid and Message refresh. OK saves both values to settings and closes
 * the window.
 */
using System.Windows;
using Belroto.Audit.Usage;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Core
{
	public partial class LicenseDialog : RadWindow
	{
		public LicenseDialog ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// The cast requires DataContext to be a LicenseViewModel; the values are saved before the
		/// window closes.
		/// </summary>
		void OkButton_Click (object sender, RoutedEventArgs e)
		{
			((LicenseViewModel)DataContext).OkCommand.Execute (null);

			this.Close ();
		}
	}

	class LicenseViewModel : ViewModelBase
	{
		public LicenseViewModel ()
		{
			license = new License ();

			OkCommand = new DelegateCommand (param => OnOk ());
		}

		readonly License license;

		public bool IsValid => license.IsValid;
		/// <summary>
		/// Valid licenses show the expiry as a short date, or "no expiration" when it has none;
		/// invalid ones show the license's reason text.
		/// </summary>
		public string Message => license.IsValid
			?
			license.ExpirationDate.HasValue
				? $"License is valid thru {license.ExpirationDate.Value.ToShortDateString ()}"
				: "License is valid (no expiration)"
			:
			license.InvalidMessage;

		public string SerialNumber
		{
			get => license.SerialNumber;
			set
			{
				// Equal values are skipped, so validation and notifications run only on real
				// changes.
				if (value != license.SerialNumber)
				{
					license.SerialNumber = value;
					OnPropertyChanged (nameof (SerialNumber));
					OnPropertyChanged (nameof (IsValid));
					OnPropertyChanged (nameof (Message));
				}
			}
		}

		public string SerialKey
		{
			get => license.SerialKey;
			set
			{
				if (value != license.SerialKey)
				{
					license.SerialKey = value;
					OnPropertyChanged (nameof (SerialNumber));
					OnPropertyChanged (nameof (IsValid));
					OnPropertyChanged (nameof (Message));
				}
			}
		}

		public DelegateCommand OkCommand { get; private set; }

		void OnOk ()
		{
			license.Save ();
		}
	}
}

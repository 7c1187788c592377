/*
 * Registers a handler at startup that shows any unhandled UI-dispatcher exception in an error
 * message box, giving the innermost exception's message.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace CIMS {
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application {
		protected override void OnStartup(StartupEventArgs e) {
			base.OnStartup(e);
			Current.DispatcherUnhandledException += (s, ex) => {
				Exception exc = ex.Exception;
				// Follows the InnerException chain to its deepest link, so wrapper exceptions
				// don't hide the root cause.
				while( exc.InnerException != null) {
					exc = exc.InnerException;
				}
				MessageBox.Show("An application error has occurred.\r\n" +
					"Cause: " + exc.Message, "CMS Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
			};
		}
	}
}

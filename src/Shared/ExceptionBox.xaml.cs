/*
 * Shows an exception in a modal WPF dialog with a message and details, and switches the window to
 * software rendering once it has loaded. If building or showing the dialog fails, a standard
 * message box is shown instead.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace Shared
{
	/// <summary>
	/// Interaction logic for ExceptionBox.xaml
	/// </summary>
	public partial class ExceptionBox : Window
	{
		/// <summary>
		/// Private, so instances are created only through Show.
		/// </summary>
		private ExceptionBox()
		{
			this.InitializeComponent();

            Loaded += OnWindowLoaded;
		}

        private void OnWindowLoaded(object sender, RoutedEventArgs args)
        {
            try
            {
                // Replaces: <Setter Property="RenderOptions.BitmapScalingMode" Value="HighQuality" /> in the XAML file.
                // Important: To fix decent rendering of transparent windows used for activating native prompt and avoid flickering.
                var hwndSource = PresentationSource.FromVisual(this) as HwndSource;
                // The HWND exists only once the window is loaded, which is why this runs in the
                // Loaded handler.
                if ((hwndSource != null) && (hwndSource.CompositionTarget != null))
                    hwndSource.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        #region show
        
        /// <summary>
        /// The message comes from the outer exception. The details come from the inner exception
        /// when present, otherwise from the outer one's full text. The call blocks until the dialog
        /// is closed. In the fallback, an attached debugger gets the full text, otherwise only the
        /// message is shown.
        /// </summary>
        public static void Show(Exception exception, bool isTopmost = false)
        {
            try
            {
                var exceptionBox = new ExceptionBox();
                exceptionBox.txtMessage.Text = exception.Message;
                if (exception.InnerException != null)
                    exceptionBox.txtDetails.Text = exception.InnerException.ToString();
                else
                    exceptionBox.txtDetails.Text = exception.ToString();
                exceptionBox.Topmost = isTopmost;
                exceptionBox.ShowDialog();
            }
            catch
            {
                MessageBox.Show(Debugger.IsAttached ? exception.ToString() : exception.Message,
                                "Application or System Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        #endregion // show
	}
}

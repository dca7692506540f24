using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace FENVITIX.Bootstrapper
{
	/// <summary>
	/// Interaction logic for SplashScreen.xaml
	/// </summary>
	public partial class SplashScreen : Window
	{
		public SplashScreen()
		{
			this.InitializeComponent();

            // Deferred to Loaded because the window has no HwndSource before its handle exists.
            Loaded += OnWindowLoaded;
		}

        private void OnWindowLoaded(object sender, RoutedEventArgs args)
        {
            try
            {
                // Replaces: <Setter Property="RenderOptions.BitmapScalingMode" Value="HighQuality" /> in the XAML file.
                // Important: To fix decent rendering of transparent windows used for activating native prompt and avoid flickering.
                var hwndSource = PresentationSource.FromVisual(this) as HwndSource;
                // Keeps the default render mode when the window isn't hosted in an HwndSource.
                if ((hwndSource != null) && (hwndSource.CompositionTarget != null))
                    hwndSource.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            }
            catch (Exception ex)
            {
                // A failure is only traced; the splash still shows.
                Trace.WriteLine(ex);
            }
        }
	}
}

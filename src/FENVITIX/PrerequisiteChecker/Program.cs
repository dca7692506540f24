/*
 * Runs the prerequisite check. It reads the settings from the program's own folder, checks for the
 * .NET Framework, checks that the configured service can be reached, and shows both results in a
 * modal TestReportForm. A settings failure is shown in an error box and ends the program before
 * any check runs. CreateTestReportForm runs both checks synchronously while the form is built, so
 * the tests can call it without Main.
 */
using System;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Shared;

namespace FENVITIX.PrerequisiteChecker
{
	internal static class Program
	{
		internal class ConfigSettings
		{
			public bool IsProductionEnvironment { get; private set; }

			public string SoftwareServiceUrl { get; private set; }

			/// <summary>
			/// Only the environment code and the service address are kept. The tests show that
			/// ConfigurationSettings upper-cases the environment code, so only PROD in any case
			/// counts as production.
			/// </summary>
			public static ConfigSettings Retrieve(string configFolderPath)
			{
				var configurationSettings = ConfigurationSettings.Retrieve(configFolderPath);
				return new ConfigSettings
				{
					IsProductionEnvironment = configurationSettings.EnvironmentCode == "PROD",
					SoftwareServiceUrl = configurationSettings.SoftwareServiceUrl,
				};
			}
		}

		[STAThread]
		private static void Main()
		{
			ConfigSettings configSettings;
			try
			{
				configSettings = ConfigSettings.Retrieve(AppDomain.CurrentDomain.BaseDirectory);
			}
			catch (Exception ex)
			{
				MessageBox.Show(string.Format("{0}\n\n{1}", ex.Message, ex.InnerException.Message), "Prerequisite Check",
				                MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			Application.EnableVisualStyles();
			using (var testReportForm = CreateTestReportForm(configSettings))
				testReportForm.ShowDialog();
		}

		internal static TestReportForm CreateTestReportForm(ConfigSettings configSettings)
		{
			return new TestReportForm(IsNetFrameworkTestOK(), IsConnectivityTestOK(configSettings), configSettings);
		}

		private static bool IsNetFrameworkTestOK()
		{
			try
			{
				// Loading System.Core by its full strong name counts as the framework being
				// present. Any exception, not only a missing assembly, gives false.
				Assembly.Load("System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		// Null means that no internet connection was detected at all.
		private static bool? IsConnectivityTestOK(ConfigSettings configSettings)
		{
			if (!NetUtil.IsInternetConnectionAvailable())
				return null;

			try
			{
				var request = WebRequest.Create(string.Format("https://{0}/Services/OLS.asmx", configSettings.SoftwareServiceUrl));
				request.GetResponse().Close();
				return true;
			}
			catch (WebException ex)
			{
				// Any answer of the server, an error status included, shows that it can be reached.
				return ex.Response != null;
			}
		}
	}
}

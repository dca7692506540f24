/*
 * Tests the prerequisite checker's report form using settings written to a temporary folder. One
 * test runs the real checks against a port where nothing listens, one checks the form's texts for
 * given check results, and one checks the test-environment labels, which appear only outside
 * production.
 */
using System.Net;
using System.Net.Sockets;
using FENVITIX.PrerequisiteChecker;
using Xunit;

namespace FENVITIX.Tests
{
    public class CheckerTests
    {
        private static Program.ConfigSettings RetrieveConfigSettings(string attributes)
        {
            return Program.ConfigSettings.Retrieve(SettingsFolder.Create(attributes));
        }

        [Fact]
        public void ReportsTheTestsOfTheChecker()
        {
            // A port where nothing listens: the service can't be reached.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // softwareServiceUrl may carry a port and a path. The connectivity label shows only
            // the host and port, localhost:{port}.
            var configSettings = RetrieveConfigSettings(string.Format("softwareServiceUrl='localhost:{0}/ZXpress'", port));

            using (var form = Program.CreateTestReportForm(configSettings))
            {
                // Expects the machine running the tests to load System.Core 3.5 successfully.
                Assert.Equal("Test successful", form.Controls["_lblNetFrameworkTestDetails"].Text);
                Assert.Equal(string.Format("Connectivity test (localhost:{0})", port), form.Controls["_lblConnectivityTest"].Text);
                // With no listener the connection is refused, so the result is false rather than
                // null. This holds only while some non-loopback network interface is up.
                Assert.StartsWith(string.Format("ZXpress cannot connect to the web address (domain) localhost:{0}.", port),
                                  form.Controls["_lblConnectivityTestDetails"].Text);
            }
        }

        [Theory]
        [InlineData(null, "No internet connection detected")]
        [InlineData(true, "Test successful")]
        public void ShowsTheConnectivityResult(bool? isConnectivityTestOK, string details)
        {
            // The form shows whatever results it is given. A false framework result appears as the
            // missing .NET 3.5 message.
            using (var form = new TestReportForm(false, isConnectivityTestOK, RetrieveConfigSettings("softwareServiceUrl='example.com'")))
            {
                Assert.Equal(details, form.Controls["_lblConnectivityTestDetails"].Text);
                Assert.Equal(".NET Framework 3.5 or above is not installed on this computer.", form.Controls["_lblNetFrameworkTestDetails"].Text);
            }
        }

        [Theory]
        [InlineData("PROD", false, "[...]")]
        [InlineData("TEST", true, "/ZXpress/Test")]
        public void ShowsTheTestEnvironmentOutsideProductionOnly(string environmentCode, bool isShown, string details)
        {
            var configSettings = RetrieveConfigSettings(string.Format("environment='{0}' softwareServiceUrl='example.com/ZXpress/Test'", environmentCode));

            using (var form = new TestReportForm(true, false, configSettings))
            {
                // Visible reads false for a control whose form isn't shown, so the form is shown
                // before Visible is checked.
                form.Show();
                Assert.Equal(isShown, form.Controls["_lblTestEnvironment"].Visible);
                Assert.Equal(isShown, form.Controls["_lblTestEnvironmentDetails"].Visible);
                // For 'example.com/ZXpress/Test' outside production, the details show the path
                // /ZXpress/Test. Under PROD the label keeps the text [...].
                Assert.Equal(details, form.Controls["_lblTestEnvironmentDetails"].Text);
            }
        }
    }
}

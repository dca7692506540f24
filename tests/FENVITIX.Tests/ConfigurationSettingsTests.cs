/*
 * Tests ConfigurationSettings.Retrieve against ZXpress.settings files written to temporary
 * folders. They cover the defaults, the refusal of a missing or schemed service address and of a
 * missing file, install-key and test-settings handling outside production, and trace output to a
 * log file. Every failure is expected as a plain Exception with a fixed message and an
 * InnerException that names the cause.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Shared;
using Xunit;

namespace FENVITIX.Tests
{
    public class ConfigurationSettingsTests
    {
        [Fact]
        public void FillsDefaults()
        {
            // The surrounding spaces and the trailing slash of the address are trimmed. Unset
            // attributes give PROD, NONE, a folder under local application data, and no legacy
            // mode.
            var settings = ConfigurationSettings.Retrieve(SettingsFolder.Create("softwareServiceUrl=' example.com/ZXpress/ '"));

            Assert.Equal("PROD", settings.EnvironmentCode);
            Assert.Equal("NONE", settings.SoftwareInstallKey);
            Assert.Equal("example.com/ZXpress", settings.SoftwareServiceUrl);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorteno\\ZXpress"),
                         settings.SoftwareLocation);
            Assert.False(settings.IsLegacyMode);
        }

        [Theory]
        [InlineData("", "The 'softwareServiceUrl' setting is not specified.")]
        [InlineData("softwareServiceUrl='https://example.com'", "The 'softwareServiceUrl' setting should be specified without 'http' or 'https' protocol.")]
        public void RefusesAMissingOrSchemedServiceUrl(string attributes, string message)
        {
            var exception = Assert.Throws<Exception>(() => ConfigurationSettings.Retrieve(SettingsFolder.Create(attributes)));

            Assert.Equal("Failed to retrieve configuration settings.", exception.Message);
            Assert.Equal(message, exception.InnerException.Message);
        }

        [Fact]
        public void RefusesAMissingFile()
        {
            // A random name under the temp folder that is never created, so no settings file
            // exists there.
            var folderPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            var exception = Assert.Throws<Exception>(() => ConfigurationSettings.Retrieve(folderPath));

            Assert.Contains("does not exist or is inaccessible", exception.InnerException.Message);
        }

        [Fact]
        public void AppendsTheInstallKeyToARelativeLocationOutsideProduction()
        {
            // Outside production the code test becomes TEST. A relative softwareLocation is
            // resolved against the settings folder with the upper-cased install key appended, so
            // data and abc give {folder}\data\ABC.
            var folderPath = SettingsFolder.Create("environment='test' softwareServiceUrl='example.com' softwareInstallKey='abc' softwareLocation='data'");

            var settings = ConfigurationSettings.Retrieve(folderPath);

            Assert.Equal("TEST", settings.EnvironmentCode);
            Assert.Equal(Path.Combine(folderPath, "data", "ABC"), settings.SoftwareLocation);
        }

        [Theory]
        [InlineData("PROD", false)]
        [InlineData("UAT", true)]
        public void ReadsTestSettingsOutsideProductionOnly(string environmentCode, bool forceLocalConnection)
        {
            // The testSettings child takes effect only outside PROD, so the same child gives false
            // under PROD and true under UAT.
            var folderPath = SettingsFolder.Create(string.Format("environment='{0}' softwareServiceUrl='example.com'", environmentCode),
                                                   "<testSettings forceLocalConnection='yes' />");

            Assert.Equal(forceLocalConnection, ConfigurationSettings.Retrieve(folderPath).ForceLocalConnection);
        }

        [Fact]
        public void TracesToAFileWhenAsked()
        {
            var settings = ConfigurationSettings.Retrieve(SettingsFolder.Create("softwareServiceUrl='example.com' softwareLocation='log' outputTraceToFile='Yes'"));
            // The last TextWriterTraceListener is taken to be the one Retrieve added for
            // outputTraceToFile='Yes'. Removing and disposing it closes the file before it is read
            // and stops later tests from writing to it.
            var traceListener = Trace.Listeners.OfType<TextWriterTraceListener>().Last();
            try
            {
                Trace.WriteLine("traced");
            }
            finally
            {
                Trace.Listeners.Remove(traceListener);
                traceListener.Dispose();
            }

            // The log is written to ZXpress.log in the resolved software location.
            Assert.Contains("traced", File.ReadAllText(Path.Combine(settings.SoftwareLocation, "ZXpress.log")));
        }
    }
}

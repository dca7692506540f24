/*
 * Reads bootstrapper settings from attributes on the root element of a fixed settings file in the
 * given folder. It trims them, fills in defaults, validates them, and may attach a trace log file.
 * Retrieve is the only way to build an instance: all setters are private, and any failure,
 * including a missing file, is wrapped in one exception. The final SoftwareLocation also decides
 * where the log file and the launcher's Staging folder live.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace Shared
{
    internal class ConfigurationSettings
    {
        public FileInfo ConfigurationFile { get; private set; }

        public string EnvironmentCode { get; private set; }

        public string SoftwareServiceUrl { get; private set; }

        public string SoftwareInstallKey { get; private set; }

        public string SoftwareLocation { get; private set; }

        public string StagingCacheLocation { get; private set; }

        /// <summary>
        /// True only for the text Yes in any letter case. Any other value, or a missing attribute,
        /// means false.
        /// </summary>
        public bool IsLegacyMode { get; private set; }

        public bool OutputTraceToFile { get; private set; }

        /// <summary>
        /// Read only when EnvironmentCode, after upper-casing, is not PROD. It stays false
        /// otherwise.
        /// </summary>
        public bool ForceLocalConnection { get; private set; }

        public static ConfigurationSettings Retrieve(string configFolderPath)
        {
            try
            {
                var result = new ConfigurationSettings();

                #region load

                result.ConfigurationFile = new FileInfo(Path.Combine(configFolderPath, "ZXpress.settings"));
                if (!result.ConfigurationFile.Exists)
                    throw new Exception(string.Format("File '{0}' does not exist or is inaccessible.", result.ConfigurationFile.FullName));
                var documentElement = XElement.Load(result.ConfigurationFile.FullName);

                #endregion // load

                #region retrieval

                // A missing attribute becomes an empty string, so every value is non-null before
                // the defaults below are applied.
                result.EnvironmentCode = ((string)documentElement.Attribute("environment") ?? string.Empty).Trim();
                result.SoftwareServiceUrl = ((string)documentElement.Attribute("softwareServiceUrl") ?? string.Empty).Trim();
                result.SoftwareInstallKey = ((string)documentElement.Attribute("softwareInstallKey") ?? string.Empty).Trim();
                result.SoftwareLocation = ((string)documentElement.Attribute("softwareLocation") ?? string.Empty).Trim();
                result.StagingCacheLocation = ((string)documentElement.Attribute("stagingCacheLocation") ?? string.Empty).Trim();

                result.IsLegacyMode = string.Equals((string)documentElement.Attribute("isLegacyMode") ?? string.Empty, "Yes", StringComparison.InvariantCultureIgnoreCase);
                result.OutputTraceToFile = string.Equals((string)documentElement.Attribute("outputTraceToFile") ?? string.Empty, "Yes", StringComparison.InvariantCultureIgnoreCase);

                #endregion // retrieval

                #region sanity and expansion

                if (string.IsNullOrEmpty(result.EnvironmentCode))
                    result.EnvironmentCode = "PROD";

                if (string.IsNullOrEmpty(result.SoftwareInstallKey))
                    result.SoftwareInstallKey = "NONE";

                // The default is a fixed subfolder under the user's local application-data folder.
                if (string.IsNullOrEmpty(result.SoftwareLocation))
                    result.SoftwareLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorteno\\ZXpress");
                else
                {
                    result.SoftwareLocation = Environment.ExpandEnvironmentVariables(result.SoftwareLocation);
                    // An undefined variable is left unexpanded, for example %NOSUCHVAR%\app, so
                    // any remaining % means the path is rejected.
                    if (result.SoftwareLocation.Contains("%"))
                        throw new Exception(string.Format("The 'softwareLocation' setting has not expanded all environment variables: {0}.", result.SoftwareLocation));
                    // Relative paths are resolved against the settings folder, not the working
                    // directory.
                    if (!Path.IsPathRooted(result.SoftwareLocation))
                        result.SoftwareLocation = Path.Combine(configFolderPath, result.SoftwareLocation);
                }

                if (string.IsNullOrEmpty(result.SoftwareServiceUrl))
                    throw new Exception("The 'softwareServiceUrl' setting is not specified.");
                if (result.SoftwareServiceUrl.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                    throw new Exception("The 'softwareServiceUrl' setting should be specified without 'http' or 'https' protocol.");

                result.EnvironmentCode = result.EnvironmentCode.ToUpper();
                result.SoftwareServiceUrl = result.SoftwareServiceUrl.TrimEnd('/');
                result.SoftwareInstallKey = result.SoftwareInstallKey.Trim().ToUpper();

                #endregion // sanity and expansion

                #region retrieve test settings

                // EnvironmentCode has been upper-cased, so prod or Prod also counts as PROD here.
                if (result.EnvironmentCode != "PROD")
                {
                    var testSettingsNode = documentElement.Element("testSettings");
                    if (testSettingsNode != null)
                        result.ForceLocalConnection = string.Equals((string)testSettingsNode.Attribute("forceLocalConnection") ?? string.Empty, "Yes", StringComparison.InvariantCultureIgnoreCase);
                }

                #endregion // retrieve test settings

                #region non-documental

                // Except for PROD with key NONE, each combination gets a key subfolder. For
                // example, environment TEST with key NONE gives {location}\NONE, and PROD with key
                // ABC gives {location}\ABC.
                if ((result.EnvironmentCode != "PROD") || (result.SoftwareInstallKey != "NONE"))
                    result.SoftwareLocation = Path.Combine(result.SoftwareLocation, result.SoftwareInstallKey);

                #endregion // non-documental

                #region output

                // AutoFlush is set even without a file listener, so each trace line is written
                // immediately.
                Trace.AutoFlush = true;
                if (result.OutputTraceToFile)
                {
                    if (!Directory.Exists(result.SoftwareLocation))
                        Directory.CreateDirectory(result.SoftwareLocation);
                    // The log file sits in the final SoftwareLocation, so its place depends on the
                    // subfolder step above.
                    var traceListener = new TextWriterTraceListener(Path.Combine(result.SoftwareLocation, "ZXpress.log"));
                    Trace.Listeners.Add(traceListener);
                }

                #endregion // output

                return result;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to retrieve configuration settings.", ex);
            }
        }
    }
}

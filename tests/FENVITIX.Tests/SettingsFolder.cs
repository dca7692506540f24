using System.IO;

namespace FENVITIX.Tests
{
    internal static class SettingsFolder
    {
        // A new folder holding a ZXpress.settings with the given attributes and children.
        public static string Create(string attributes, string children = "")
        {
            var folderPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folderPath);
            File.WriteAllText(Path.Combine(folderPath, "ZXpress.settings"),
                              string.Format("<settings {0}>{1}</settings>", attributes, children));
            return folderPath;
        }
    }
}

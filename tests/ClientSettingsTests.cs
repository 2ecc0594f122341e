/*
 * Checks that ClientSettings written with Save come back from Load, using a temporary data folder
 * in place of the real one.
 */
using ModForge.Windows.Services;
using Xunit;

namespace ModForge.Tests;

public sealed class ClientSettingsTests
{
    [Fact]
    public void Saved_settings_load_back()
    {
        // LocalApplicationData follows XDG_DATA_HOME here.
        var folder = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try
        {
            // No file exists yet, so Load gives empty settings.
            Assert.Null(ClientSettings.Load().ServerUrl);
            new ClientSettings { ServerUrl = "http://127.0.0.1:5080", InstallationId = "node-01" }.Save();
            var loaded = ClientSettings.Load();
            Assert.Equal(("http://127.0.0.1:5080", "node-01"), (loaded.ServerUrl, loaded.InstallationId));
        }
        finally
        {
            // Clearing the variable and deleting the folder with its ModForge/settings.json leaves
            // no trace for later tests.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(folder, true);
        }
    }
}

using System.IO;
using System.Linq;
using Scanner;
using Xunit;

namespace Scanner.Tests
{
    // Model update and backup (MainWindow.16: OnUpdateModels / OnBackupDB): the part that runs without WPF is the
    // transport to the update location of the settings, here a folder.
    public class WindowPart6Tests
    {
        [Fact]
        public void UpdateFolderGivesThePackagesAndTakesTheBackup()
        {
            string root = Path.Combine(Path.GetTempPath(), "w6-" + Path.GetRandomFileName());
            string server = Path.Combine(root, "server"), import = Path.Combine(root, "import");
            Directory.CreateDirectory(server);
            Directory.CreateDirectory(import);
            File.WriteAllText(Path.Combine(server, "Model Wheat-20250101-100000.export"), "zip");
            File.WriteAllText(Path.Combine(server, "readme.txt"), "no package");
            File.WriteAllText(Path.Combine(root, "Models.copy"), "db");
            UpdateLocation loc = new UpdateLocation { url = server };

            var got = loc.Fetch(".export", import);
            loc.Put(Path.Combine(root, "Models.copy"), "SN1-20250101-100000-Models.sqliteDB");

            Assert.False(loc.IsSftp);
            Assert.Equal(new[] { Path.Combine(import, "Model Wheat-20250101-100000.export") }, got);
            Assert.Equal(new[] { "Model Wheat-20250101-100000.export" }, Directory.GetFiles(import).Select(Path.GetFileName));
            Assert.Equal("db", File.ReadAllText(Path.Combine(server, "SN1-20250101-100000-Models.sqliteDB")));
            Directory.Delete(root, true);
        }
    }
}

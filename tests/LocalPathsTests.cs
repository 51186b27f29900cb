/*
 * Checks where the path helper places shared data, per-user data, logs, temp and cache folders,
 * comparing each with the folders Windows Forms derives for the running application. One test
 * builds the helper in single-user and in multi-user mode and also checks that the log and cache
 * folders exist afterwards. The other relies on the test assembly's configuration to select
 * multi-user mode when no mode is given.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Quaretix.InShop.DataExchange.Tests
{
    public class LocalPathsTests
    {
        [Fact]
        public void SingleUserAndMultiUserFolders()
        {
            // Application's data paths end in a version subfolder, so taking the parent gives the
            // folder the helper is expected to report.
            string common = Path.GetDirectoryName(Application.CommonAppDataPath);
            string local = Path.GetDirectoryName(Application.LocalUserAppDataPath);

            LocalPaths single = new LocalPaths(false);
            Assert.Equal(common, single.CommonAppData);
            Assert.Equal(local, single.LocalUserData);
            Assert.Equal(Path.Combine(common, "Logs"), single.LogDir);
            Assert.Equal(Path.GetTempPath(), single.TempRootDir);
            Assert.Equal(single.TempRootDir, single.CacheRootDir);
            Assert.True(Directory.Exists(single.LogDir));
            // GetRoot is expected to be two levels above the executable: the parent of the folder
            // that holds it.
            Assert.Equal(Path.GetDirectoryName(Path.GetDirectoryName(Application.ExecutablePath)), LocalPaths.GetRoot());

            LocalPaths multi = new LocalPaths(true);
            Assert.Equal(Path.Combine(local, "Logs"), multi.LogDir);
            Assert.Equal(Path.Combine(local, "Temp"), multi.TempRootDir);
            Assert.Equal(multi.TempRootDir, multi.CacheRootDir);
            Assert.Equal(local, multi.ConfigRootDir);
            Assert.True(Directory.Exists(multi.LogDir));
            Assert.True(Directory.Exists(multi.CacheRootDir));
        }

        [Fact]
        public void AppRunModeSettingChoosesMultiUser()
        {
            // the test assembly's App.config sets AppRunMode to multiuser; the command line names no /runmode
            Assert.True(LocalPaths.MultiUserMode);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(Application.LocalUserAppDataPath), "Temp"), new LocalPaths().TempRootDir);
        }
    }
}

using Xunit;

// Tests share process-wide state (the data folder under XDG_CONFIG_HOME, User.Instance, the event
// aggregator, static repositories): they run one at a time. A test that needs its own data folder
// calls TestFolders.NewDataRoot().
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MindNet.Tests
{
    public static class TestFolders
    {
        /// <summary>
        /// Points the program's data folder (LocalConfigHelper.GetRootFolder, under ApplicationData,
        /// which Mono takes from XDG_CONFIG_HOME) at a new empty temp folder and returns that folder;
        /// the user is the guest, whose stores open there.
        /// </summary>
        public static string NewDataRoot()
        {
            var home = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mindnet-tests", System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(home);
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            global::Business.User.Instance.Email = null;
            global::Business.BusinessModel.Sync.ORMDataManager.GetInstance().UserAccount = null;
            return global::Business.LocalConfigHelper.GetRootFolder();
        }
    }
}

/*
 * Checks SettingsExport.Merge. It returns the local account list first, then each imported address
 * not already present, each only once. An empty or null local list yields the imported list.
 */
namespace SylaTra.Tests
{
    /// <summary>
    /// Import merges the exported account list into this computer's list with SettingsExport.Merge.
    /// </summary>
    public class SettingsExportTests
    {
        [Fact]
        public void MergeKeepsExistingAccountsAndAddsNewOnesOnce()
        {
            Assert.Equal("a@one.test,b@two.test,c@three.test",
                SettingsExport.Merge("b@two.test,c@three.test,c@three.test", "a@one.test,b@two.test"));
            Assert.Equal("a@one.test,b@two.test", SettingsExport.Merge("a@one.test", "a@one.test,b@two.test"));
            Assert.Equal("d@four.test,e@five.test", SettingsExport.Merge("d@four.test,e@five.test", string.Empty));
            Assert.Equal("d@four.test", SettingsExport.Merge("d@four.test", null));
        }
    }
}

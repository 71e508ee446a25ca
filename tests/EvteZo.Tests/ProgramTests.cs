/*
 * Checks that the main window starts with its full cleanup list, and that the uninstaller's
 * smoke-test switch returns 0 without a window.
 */
using System.Linq;
using System.Windows.Forms;
using EvteZo;
using Xunit;

namespace EvteZo.Tests
{
    [Collection("Forms")]
    public class ProgramTests
    {
        [Fact]
        public void MainWindowListsEveryCleanupItemWithTheRecommendedChecks()
        {
            using (var form = new MainForm())
            {
                ListView list = TestSupport.FindControls<ListView>(form).Single();
                Assert.Equal(55, list.Items.Count);
                foreach (ListViewItem item in list.Items)
                {
                    // Each item's check box must match the default of the CleanupItem stored in
                    // its Tag.
                    Assert.Equal(((CleanupItem)item.Tag).DefaultChecked, item.Checked);
                }
            }
        }

        [Fact]
        public void AutomationSmokeSwitchSucceedsWithoutAWindow()
        {
            Assert.Equal(0, UninstallerForm.RunAutomationCommand(new[] { "--smoke-test-uninstaller-automation" }));
        }
    }
}

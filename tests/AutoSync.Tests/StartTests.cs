/*
 * Checks MainForm.RunCheckers at start. With matching branch ids it returns true and leaves the
 * form open. With config's branchid changed to 11, it shows the mismatch message, answered with
 * OK, returns false and disposes the form. The config value is set back to 10 in finally for the
 * other tests.
 */
using System.Windows.Forms;
using Xunit;

namespace AutoSync.Tests
{
    public class StartTests
    {
        public StartTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public void RunCheckersPassesOnAGoodSetup()
        {
            using (var form = new MainForm())
            {
                Assert.True(form.RunCheckers());
                Assert.False(form.IsDisposed);
            }
        }

        [Fact]
        public void RunCheckersEndsWithoutStartingWhenTheBranchIdsDiffer()
        {
            TestEnvironment.Sql(TestEnvironment.Database, "UPDATE `config` SET `value` = '11' WHERE `particular` = 'branchid'");
            try
            {
                using (var form = new MainForm())
                {
                    var result = true;
                    var dialogs = Dialogs.Answer(() => result = form.RunCheckers(), DialogResult.OK);

                    Assert.False(result);
                    Assert.True(form.IsDisposed);
                    Assert.Contains(dialogs, x => x.Contains("BranchId in settings and in config does not match!"));
                }
            }
            finally
            {
                TestEnvironment.Sql(TestEnvironment.Database, "UPDATE `config` SET `value` = '10' WHERE `particular` = 'branchid'");
            }
        }
    }
}

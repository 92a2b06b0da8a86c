/*
 * Checks SqlQueryBatch.ExecuteTransaction on the test database, with run collecting the IsSuccess
 * of each ExecuteComplete raised. One test shows a user variable set by one statement is seen by
 * later statements and by a nested batch, so all run in one session. The other shows a failing
 * statement undoes the earlier insert and skips the later one, with a single failed completion.
 * Rows with particular like 'batch%' are deleted first, so each test counts only its own.
 */
using System.Collections.Generic;
using AutoSync.Helpers;
using Xunit;

namespace AutoSync.Tests
{
    public class SqlQueryBatchTests
    {
        public SqlQueryBatchTests()
        {
            TestEnvironment.Init();
            TestEnvironment.Sql(TestEnvironment.Database, "DELETE FROM `config` WHERE `particular` LIKE 'batch%'");
        }

        private static List<bool> run(SqlQueryBatch batch)
        {
            var outcomes = new List<bool>();
            batch.ExecuteComplete += (sender, e) => outcomes.Add(e.IsSuccess);
            batch.ExecuteTransaction();
            return outcomes;
        }

        [Fact]
        public void UserVariablesCarryFromStatementToStatementAndNestedBatches()
        {
            var nested = new SqlQueryBatch();
            nested.Add(new SqlQuery("SET @wid := @wid + 1"));
            var batch = new SqlQueryBatch();
            batch.Add(new SqlQuery("SET @wid := 41"));
            batch.Add(nested);
            batch.Add(new SqlQuery("INSERT INTO `config` (`particular`, `value`) VALUES ('batch', @wid)"));

            // 41 is set, the nested batch adds 1 and the insert stores 42, with one successful
            // completion.
            Assert.Equal(new[] { true }, run(batch));
            Assert.Equal("42", TestEnvironment.Sql(TestEnvironment.Database, "SELECT `value` FROM `config` WHERE `particular` = 'batch'"));
        }

        [Fact]
        public void FailingStatementRollsBackTheBatchAndReportsFailureOnce()
        {
            var batch = new SqlQueryBatch();
            batch.Add(new SqlQuery("INSERT INTO `config` (`particular`, `value`) VALUES ('batch', '1')"));
            batch.Add(new SqlQuery("INSERT INTO `no_such_table` VALUES (1)"));
            batch.Add(new SqlQuery("INSERT INTO `config` (`particular`, `value`) VALUES ('batch', '2')"));

            Assert.Equal(new[] { false }, run(batch));
            // No 'batch' row survives, not even the one inserted before the failure.
            Assert.Equal(0, TestEnvironment.Count(TestEnvironment.Database, "config", "`particular` = 'batch'"));
        }
    }
}

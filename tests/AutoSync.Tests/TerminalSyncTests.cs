using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using AutoSync.Entities;
using AutoSync.Factories;
using AutoSync.Helpers;
using Xunit;

namespace AutoSync.Tests
{
    /// <summary>
    /// Automatic branch-to-terminal sync (the Terminal tab). The first two tests run branches and terminal 1 of
    /// branch 11 as AutoSync.exe processes in Auto mode, each side with its file server; the rest
    /// run the two propagators in-process on the test database.
    /// </summary>
    public class TerminalSyncTests
    {
        /// <summary>A sale made at terminal 1 of branch 11: the wid carries both numbers.</summary>
        const string Product = "100000001", Sale = "110100000000001";

        public TerminalSyncTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public void ASaleMadeAtATerminalReachesItsBranchQueuedForHeadOffice()
        {
            using (var run = new BranchAndTerminal())
            {
                TestEnvironment.Sql(run.DbT1, "INSERT INTO saleshead (wid, branchid, terminalno, date, `show`, status) VALUES (" + Sale + ", 11, 1, NOW(), 1, 1);" +
                    "INSERT INTO salesdetail (wid, headid, productid, quantity) VALUES (" + Sale + ", " + Sale + ", " + Product + ", 2);" +
                    "INSERT INTO terminalsync (tablename, wid, terminalno) VALUES ('saleshead', " + Sale + ", 0)");

                run.StartBranch(11);
                run.StartTerminal();

                // The sale waits in branch 11's sync for branch 10 or, if the branch has packed
                // that queue since the sale came in, on the branches' file server.
                SyncServer.Wait(() => TestEnvironment.Count(run.Db11, "salesdetail", "headid = " + Sale) == 1
                    && TestEnvironment.Count(run.Db11, "sync", "tablename = 'saleshead' AND wid = " + Sale + " AND branchid = 10") + run.ServerFiles("uploaded").Length == 1);
                Assert.Equal(0, TestEnvironment.Count(run.DbT1, "terminalsync"));
                Assert.Single(run.TerminalServer.ServerFiles("downloaded"));
            }
        }

        /// <summary>
        /// The branch's terminal side packs its queue at the start and then every 300 s, so the
        /// branch is started again (as at its nightly restart) once the product is queued.
        /// </summary>
        [Fact]
        public void AProductFromHeadOfficeReachesTheTerminalsOfTheBranch()
        {
            using (var run = new BranchAndTerminal())
            {
                TestEnvironment.Sql(run.Db10, "INSERT INTO product (wid, name, `show`, lastmodifieddate) VALUES (" + Product + ", 'Rice 5kg', 1, NOW());" +
                    "INSERT INTO branchprice (wid, branchid, productid, price) VALUES (100000001, 10, " + Product + ", 250), (100000002, 11, " + Product + ", 260);" +
                    "INSERT INTO sync (tablename, wid, branchid) VALUES ('product', " + Product + ", 11)");

                run.StartBranch(10);
                var branch11 = run.StartBranch(11);
                SyncServer.Wait(() => TestEnvironment.Count(run.Db11, "terminalsync", "tablename = 'product' AND wid = " + Product + " AND terminalno = 1") == 1);

                SyncServer.Stop(branch11);
                run.StartBranch(11);
                run.StartTerminal();
                SyncServer.Wait(() => TestEnvironment.Count(run.DbT1, "product", "wid = " + Product) == 1);
                Assert.Equal("11\t260.0000", TestEnvironment.Sql(run.DbT1, "SELECT branchid, price FROM branchprice"));
                Assert.Equal(0, TestEnvironment.Count(run.Db11, "terminalsync"));
            }
        }

        /// <summary>
        /// Branch 11 receives from head office: a product goes to every terminal, as do a
        /// customer made at a branch and a promotion for branch 11; a customer made at a terminal,
        /// another branch's promotion and a sale (terminals only send sales) are not queued.
        /// </summary>
        [Fact]
        public void RowsABranchReceivesAreQueuedForItsTerminals()
        {
            WelrinexDbHelper.LocalDatabaseVersion = 4.01m;
            TestEnvironment.Sql(TestEnvironment.Database, "DELETE FROM terminalsync; INSERT INTO terminal (wid, terminalno, branchid) VALUES (2, 2, 11);" +
                "INSERT INTO promoqty (wid, branchid, forbranchid) VALUES (100000601, 10, 11), (100000602, 10, 12)");
            try
            {
                var propagator = new BranchToTerminalDataPropagator(new Branch(11, new BranchDbTablesFactory(4.01m, ProductSyncMode.MainOnly)),
                    new TerminalDbTablesFactory(4.01m, ProductSyncMode.MainOnly));
                var nodes = new BranchTableNodeFactory(4.01m);
                foreach (var pack in new[] { Pack("product", 100000501), Pack("customer", 100000502, 100100000000502), Pack("promoqty", 100000601, 100000602), Pack("saleshead", 100000503) })
                    propagator.PropagateData(pack, nodes.CreateTableNode(pack.MainTable, 10));

                Assert.Equal("customer 100000502 1,customer 100000502 2,product 100000501 1,product 100000501 2,promoqty 100000601 1,promoqty 100000601 2",
                    TestEnvironment.Sql(TestEnvironment.Database, "SELECT GROUP_CONCAT(tablename, ' ', wid, ' ', terminalno ORDER BY tablename, wid, terminalno) FROM terminalsync"));
            }
            finally
            {
                TestEnvironment.Sql(TestEnvironment.Database, "DELETE FROM terminalsync; DELETE FROM terminal WHERE wid = 2; DELETE FROM promoqty WHERE wid IN (100000601, 100000602)");
            }
        }

        /// <summary>
        /// What a terminal sends is queued for head office at an outlet; at head office itself a
        /// sale stays put and a collection goes on to the other branches.
        /// </summary>
        [Fact]
        public void RowsFromTerminalsAreQueuedForHeadOffice()
        {
            var terminalTables = new TerminalDbTablesFactory(4.01m, ProductSyncMode.MainOnly);
            var branchTables = new BranchDbTablesFactory(4.01m, ProductSyncMode.MainOnly);
            var atOutlet = new TerminalToBranchDataPropagator(new Terminal(0, 11, terminalTables), branchTables);
            var atHeadOffice = new TerminalToBranchDataPropagator(new Terminal(0, 10, terminalTables), branchTables);
            var nodes = new TerminalTableNodeFactory(11, 4.01m);
            TestEnvironment.Sql(TestEnvironment.Database, "DELETE FROM sync");
            try
            {
                atOutlet.PropagateData(Pack("saleshead", 110100000000701), nodes.CreateTableNode("saleshead", 1));
                atOutlet.PropagateData(Pack("collectionhead", 110100000000702), nodes.CreateTableNode("collectionhead", 1));
                Assert.Equal("collectionhead 110100000000702 10,saleshead 110100000000701 10",
                    TestEnvironment.Sql(TestEnvironment.Database, "SELECT GROUP_CONCAT(tablename, ' ', wid, ' ', branchid ORDER BY tablename) FROM sync"));

                atHeadOffice.PropagateData(Pack("saleshead", 100100000000703), nodes.CreateTableNode("saleshead", 1));
                atHeadOffice.PropagateData(Pack("collectionhead", 100100000000704), nodes.CreateTableNode("collectionhead", 1));
                Assert.Equal(0, TestEnvironment.Count(TestEnvironment.Database, "sync", "wid = 100100000000703"));
                Assert.Equal(1, TestEnvironment.Count(TestEnvironment.Database, "sync", "wid = 100100000000704 AND branchid = 11"));
                Assert.Equal(0, TestEnvironment.Count(TestEnvironment.Database, "sync", "wid = 100100000000704 AND branchid = 10"));
            }
            finally
            {
                TestEnvironment.Sql(TestEnvironment.Database, "DELETE FROM sync");
            }
        }

        static DataPack Pack(string table, params long[] wids)
        {
            return new DataPack(table, wids.Length, wids.ToList(), new DataSet());
        }

        /// <summary>
        /// Branches 10 and 11 and terminal 1 of branch 11 as users run them: a database and a
        /// program folder each, the branches' file server and branch 11's terminal file server.
        /// </summary>
        class BranchAndTerminal : SyncServer
        {
            public readonly string Db10 = TestEnvironment.Database + "_b10", Db11 = TestEnvironment.Database + "_b11", DbT1 = TestEnvironment.Database + "_t1";
            public readonly SyncServer TerminalServer = new SyncServer();

            public BranchAndTerminal()
            {
                TestEnvironment.CreateDatabase(Db10, 10);
                TestEnvironment.CreateDatabase(Db11, 11);
                // sample-branch.sql gives it config terminalno 1 and the terminal row.
                TestEnvironment.CreateDatabase(DbT1, 11);
            }

            public Process StartBranch(int branchId)
            {
                return Start("b" + branchId, branchId == 10 ? Db10 : Db11, branchId, branchId == 10 ? new Dictionary<string, string>()
                    : new Dictionary<string, string> { { "TerminalFileServerHostname", "127.0.0.1:" + TerminalServer.Port } });
            }

            public void StartTerminal()
            {
                Start("t1", DbT1, 11, new Dictionary<string, string>
                {
                    { "TerminalNumber", "1" },
                    { "TerminalFileServerHostname", "127.0.0.1:" + TerminalServer.Port }
                });
            }

            public override void Dispose()
            {
                base.Dispose();
                TerminalServer.Dispose();
            }
        }
    }
}

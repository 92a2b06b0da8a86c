using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AutoSync.Entities;
using AutoSync.Factories;
using AutoSync.Repositories;
using AutoSync.Services;
using AutoSync.Views;
using Xunit;

namespace AutoSync.Tests
{
    /// <summary>
    /// Automatic branch-to-branch sync (the Branch tab) and its status columns. The first two
    /// tests run two AutoSync.exe processes in Auto mode against one file server; the rest run the
    /// program's own classes in-process, as branch 10 on the test database.
    /// </summary>
    public class BranchSyncTests
    {
        const string Product = "100000001", Sale = "110000001";

        public BranchSyncTests()
        {
            TestEnvironment.Init();
            // Rows that other test classes left queued would go into these tests' packs too.
            TestEnvironment.Sql(TestEnvironment.Database, "DELETE FROM `sync`");
        }

        [Fact]
        public void TwoBranchesInAutoModeShipAProductOutAndASaleBack()
        {
            using (var run = new TwoBranches())
            {
                Queue(run.Db10, Product, "Rice 5kg", 250);
                TestEnvironment.Sql(run.Db11, "INSERT INTO saleshead (wid, branchid, terminalno, date, `show`, status) VALUES (" + Sale + ", 11, 1, NOW(), 1, 1);" +
                    "INSERT INTO salesdetail (wid, headid, productid, quantity) VALUES (110000001, " + Sale + ", " + Product + ", 2), (110000002, " + Sale + ", " + Product + ", 3);" +
                    "INSERT INTO salesdetaildiscounts (wid, salesdetailwid) VALUES (110000001, 110000001);" +
                    "INSERT INTO sync (tablename, wid, branchid) VALUES ('saleshead', " + Sale + ", 10);");

                run.Start(10, 0);
                run.Start(11, 0);

                SyncServer.Wait(() => TestEnvironment.Count(run.Db11, "branchprice") == 2 && TestEnvironment.Count(run.Db10, "salesdetaildiscounts") == 1
                    && run.ServerFiles("uploaded").Length == 0);
                Assert.Equal("Rice 5kg", TestEnvironment.Sql(run.Db11, "SELECT name FROM product WHERE wid = " + Product));
                Assert.Equal(2, TestEnvironment.Count(run.Db10, "salesdetail", "headid = " + Sale));
                Assert.Equal(0, TestEnvironment.Count(run.Db10, "sync") + TestEnvironment.Count(run.Db11, "sync"));
                Assert.Equal(2, run.ServerFiles("downloaded").Length);
            }
        }

        /// <summary>
        /// In the Combined layout the receiver looks at the server when the program starts and
        /// then every 300 s, so branch 11 starts once branch 10 has sent.
        /// </summary>
        [Fact]
        public void CombinedLayoutSendsAndReceives()
        {
            using (var run = new TwoBranches())
            {
                Queue(run.Db10, Product, "Rice 5kg", 250);

                run.Start(10, 1);
                SyncServer.Wait(() => run.ServerFiles("uploaded").Length == 1);
                Assert.Equal(0, TestEnvironment.Count(run.Db10, "sync"));

                run.Start(11, 1);
                SyncServer.Wait(() => TestEnvironment.Count(run.Db11, "branchprice") == 2 && run.ServerFiles("uploaded").Length == 0);
                Assert.Equal("Rice 5kg", TestEnvironment.Sql(run.Db11, "SELECT name FROM product WHERE wid = " + Product));
                Assert.Single(run.ServerFiles("downloaded"));
            }
        }

        [Fact]
        public void StatusColumnsCountWhatIsPending()
        {
            using (var server = new SyncServer())
            {
                // Before any control exists: a control puts a WinForms SynchronizationContext on
                // this thread, and Mono's synchronous web requests then wait for it forever.
                server.Client.CreateFile(new MemoryStream(new byte[2048]), "files", "uploaded/CN-1/To-10/Fr-11/saleshead", "sync_1.bin");
                var branch11 = BranchRepository.GetByWid(11);
                foreach (var table in new BranchDbTablesFactory(4.01m, ProductSyncMode.MainOnly).CreateDbTables())
                    branch11.Tables.Add(table.DeepCopy());
                var control = new FileBasedSyncControl(new Database[] { branch11 }, server.Client, new BranchTableNodeFactory(4.01m), null,
                    SyncMode.Manual, server.Folder, "files", BranchRepository.GetByWid(10), 1);
                control.Start();
                TestEnvironment.Sql(TestEnvironment.Database, "DELETE FROM sync; INSERT INTO sync (tablename, wid, branchid) VALUES ('product', 100000901, 11)");
                try
                {
                    Dialogs.Answer(() => Reflect.Click(control, "refreshButton_Click"), form => null);
                }
                finally
                {
                    TestEnvironment.Sql(TestEnvironment.Database, "DELETE FROM sync WHERE wid = 100000901");
                }

                var view = ((List<DatabaseView>)typeof(FileBasedSyncControl).GetProperty("DatabaseViewList", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control)).Single();
                Assert.Equal("1", view.Single(x => x.Table.TableName == "product").FetcherStatus);
                Assert.Equal("2 kB ", view.Single(x => x.Table.TableName == "saleshead").DownloaderStatus);
                Assert.Equal("1", view.FetcherStatus);
            }
        }

        [Fact]
        public void APackCarriesItsChildRows()
        {
            Queue(TestEnvironment.Database, "100000101", "Rice", 250);
            var pack = Fetch(Path.Combine(Path.GetTempPath(), "autosync-test", "branchsync"));

            Assert.Equal(new[] { 100000101L }, pack.WidList);
            Assert.Equal("Rice", pack.DataSet.Tables["product"].Rows[0]["name"]);
            Assert.Equal(2, pack.DataSet.Tables["branchprice"].Select("productid = 100000101").Length);
            Assert.Equal(0, TestEnvironment.Count(TestEnvironment.Database, "sync", "wid = 100000101"));
        }

        /// <summary>
        /// Branch 11 applies a pack from branch 10 for a product it has already: its own price row
        /// stays, branch 10's is replaced.
        /// </summary>
        [Fact]
        public void AnExistingRowIsReplacedNotDoubled()
        {
            Queue(TestEnvironment.Database, "100000201", "Sugar", 50);
            var pack = Fetch(Path.Combine(Path.GetTempPath(), "autosync-test", "branchsync"));
            Rename("100000201", "old");
            TestEnvironment.Sql(TestEnvironment.Database, "UPDATE branchprice SET price = 0 WHERE productid = 100000201");

            new SyncWriter(new Branch(10), new BranchTableNodeFactory(4.01m).CreateTableNode("product", 10)).PutData(pack);

            Assert.Equal("Sugar", TestEnvironment.Sql(TestEnvironment.Database, "SELECT name FROM product WHERE wid = 100000201"));
            Assert.Equal("10\t50.0000\n11\t0.0000", TestEnvironment.Sql(TestEnvironment.Database,
                "SELECT branchid, price FROM branchprice WHERE productid = 100000201 ORDER BY branchid"));
        }

        /// <summary>
        /// Branch 11 applies deliveries 901 and 902 from branch 10 when the pack holds detail rows
        /// for one of them only: for 902, new here, beside 901 that it has already; or for 901,
        /// whose copy here is newer and so keeps its own (no) details.
        /// </summary>
        [Theory]
        [InlineData(902, false)]
        [InlineData(901, true)]
        public void ADeliveryPackWithDetailsForOneHeadOnlyIsApplied(int detailHead, bool newerHere)
        {
            TestEnvironment.Sql(TestEnvironment.Database, "DELETE FROM stockdeliveryhead WHERE wid IN (901, 902); DELETE FROM stockdeliverydetail WHERE headid IN (901, 902);" +
                "INSERT INTO stockdeliveryhead (wid, frombranchid, tobranchid, lastmodifieddate, `show`) VALUES (901, 10, 11, '2024-01-02', 1), (902, 10, 11, '2024-01-02', 1);" +
                "INSERT INTO stockdeliverydetail (wid, headid, productid, quantity) VALUES (911, " + detailHead + ", " + Product + ", 3);" +
                "INSERT INTO sync (tablename, wid, branchid) VALUES ('stockdeliveryhead', 901, 11), ('stockdeliveryhead', 902, 11)");
            var node = new BranchTableNodeFactory(4.01m).CreateTableNode("stockdeliveryhead", 10);
            var pack = new SyncReader(new Branch(11, new BranchDbTablesFactory(4.01m, ProductSyncMode.MainOnly)), node).GetData();
            TestEnvironment.Sql(TestEnvironment.Database, "DELETE FROM sync WHERE tablename = 'stockdeliveryhead'; DELETE FROM stockdeliverydetail WHERE headid IN (901, 902);" +
                "DELETE FROM stockdeliveryhead WHERE wid = 902; UPDATE stockdeliveryhead SET lastmodifieddate = '" + (newerHere ? "2024-01-03" : "2024-01-02") + "' WHERE wid = 901");

            new SyncWriter(new Branch(10), node).PutData(pack);

            Assert.Equal("901\n902", TestEnvironment.Sql(TestEnvironment.Database, "SELECT wid FROM stockdeliveryhead WHERE wid IN (901, 902) ORDER BY wid"));
            Assert.Equal(newerHere ? "" : "902", TestEnvironment.Sql(TestEnvironment.Database, "SELECT headid FROM stockdeliverydetail WHERE headid IN (901, 902)"));
        }

        /// <summary>
        /// Packs made for one table within one millisecond keep apart: the new one takes the next
        /// free millisecond after the earlier ones, here files laid down for the coming seconds.
        /// </summary>
        [Fact]
        public void APackMadeInTheSameMillisecondAsAnEarlierOneKeepsBoth()
        {
            var folder = Path.Combine(Path.GetTempPath(), "autosync-test", "samems");
            var fetched = Path.Combine(folder, "fetched", "11", "product");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(fetched);
            var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            for (var ms = now; ms < now + 3000; ms++)
                File.WriteAllText(Path.Combine(fetched, "sync_" + ms + ".bin"), "earlier");

            Queue(TestEnvironment.Database, "100000401", "Salt", 20);
            var pack = Fetch(folder);

            Assert.Equal(3001, Directory.GetFiles(fetched).Length);
            Assert.Equal("Salt", pack.DataSet.Tables["product"].Rows[0]["name"]);
        }

        /// <summary>An upload the file server refuses says why, not that the server is gone.</summary>
        [Fact]
        public void AnUploadWithAWrongPasswordSaysSo()
        {
            using (var server = new SyncServer())
            {
                var client = new HttpClient("127.0.0.1:" + server.Port, new System.Net.NetworkCredential("autosync", "wrong"));
                var e = Assert.ThrowsAny<Exception>(() => client.CreateFile(new MemoryStream(new byte[] { 1 }), "files", "a.bin"));
                Assert.Contains("Authentication failed", e.Message);
            }
        }

        /// <summary>A key column read as NULL from a pack's row still finds the row to replace.</summary>
        [Fact]
        public void DeletingByANullKeyFindsTheRow()
        {
            TestEnvironment.Sql(TestEnvironment.Database, "INSERT INTO branchprice (wid, branchid, productid, price) VALUES (100000501, NULL, 100000501, 1)");
            var deleted = TableRepository.DeleteTableEntries("branchprice", new[] { "branchid", "productid" }, new[] { new object[] { DBNull.Value, 100000501L } }, new string[0], 500);

            Assert.Equal(1, deleted);
            Assert.Equal(0, TestEnvironment.Count(TestEnvironment.Database, "branchprice", "productid = 100000501"));
        }

        /// <summary>
        /// Packs of one product made one after the other must be applied in that order, both when
        /// each goes round alone (uploader, downloader, patcher) and when several wait to be patched.
        /// </summary>
        [Fact]
        public void FilesAreTakenInTheOrderTheyWereMade()
        {
            using (var server = new SyncServer())
            {
                var fetcher = new DataFetcher(Path.Combine(server.Folder, "b10"));
                var uploader = new DataUploader(fetcher, server.Client, "files", 1, 10);
                var downloader = new DataDownloader(Path.Combine(server.Folder, "b11"), server.Client, "files", 1, 11);
                var patcher = new DataPatcher(downloader);
                var writer = new SyncWriter(new Branch(10), new BranchTableNodeFactory(4.01m).CreateTableNode("product", 10));
                Queue(TestEnvironment.Database, "100000301", "v0", 1);
                for (var i = 1; i <= 14; i++)
                {
                    TestEnvironment.Sql(TestEnvironment.Database, "UPDATE product SET name = 'v" + i + "' WHERE wid = 100000301;" +
                        "INSERT INTO sync (tablename, wid, branchid) VALUES ('product', 100000301, 11)");
                    Fetch(fetcher);
                    Thread.Sleep(5);
                    if (i == 7)
                    {
                        Rename("100000301", "old");
                        while (uploader.PublishTo(11, "product") > 0)
                        {
                            downloader.DownloadFrom(10, "product");
                            patcher.PatchOnce(writer);
                        }
                        Assert.Equal("v7", TestEnvironment.Sql(TestEnvironment.Database, "SELECT name FROM product WHERE wid = 100000301"));
                    }
                }
                Rename("100000301", "old");
                while (uploader.PublishTo(11, "product") > 0) { }
                while (downloader.DownloadFrom(10, "product") != null) { }
                while (patcher.PatchOnce(writer) > 0) { }

                Assert.Equal("v14", TestEnvironment.Sql(TestEnvironment.Database, "SELECT name FROM product WHERE wid = 100000301"));
            }
        }

        /// <summary>A product with a price for branches 10 and 11, queued for branch 11 as the POS
        /// program queues it.</summary>
        static void Queue(string database, string wid, string name, int price)
        {
            TestEnvironment.Sql(database, "INSERT INTO product (wid, name, `show`, lastmodifieddate) VALUES (" + wid + ", '" + name + "', 1, NOW());" +
                "INSERT INTO branchprice (wid, branchid, productid, price) VALUES (" + wid + ", 10, " + wid + ", " + price + "), (" + wid + "1, 11, " + wid + ", " + price + ");" +
                "INSERT INTO sync (tablename, wid, branchid) VALUES ('product', " + wid + ", 11)");
        }

        /// <summary>The source and the target are one database here, so the target's copy is
        /// changed first to see what a patch writes.</summary>
        static void Rename(string wid, string name)
        {
            TestEnvironment.Sql(TestEnvironment.Database, "UPDATE product SET name = '" + name + "' WHERE wid = " + wid);
        }

        static DataPack Fetch(string folder)
        {
            return Fetch(new DataFetcher(folder));
        }

        /// <summary>Packs what is queued for branch 11 as the fetcher does and reads the file back.</summary>
        static DataPack Fetch(DataFetcher fetcher)
        {
            var reader = new SyncReader(new Branch(11, new BranchDbTablesFactory(4.01m, ProductSyncMode.MainOnly)),
                new BranchTableNodeFactory(4.01m).CreateTableNode("product", 10));
            using (var file = File.OpenRead(fetcher.CreatePackage(reader).OutputPath))
                return Transport.Deserialize(file);
        }

        /// <summary>
        /// Branches 10 and 11 as users run them: a database each, a program folder each, and the
        /// file server they share.
        /// </summary>
        class TwoBranches : SyncServer
        {
            public readonly string Db10 = TestEnvironment.Database + "_b10", Db11 = TestEnvironment.Database + "_b11";

            public TwoBranches()
            {
                TestEnvironment.CreateDatabase(Db10, 10);
                TestEnvironment.CreateDatabase(Db11, 11);
            }

            public void Start(int branchId, int manualSyncMode)
            {
                Start("b" + branchId, branchId == 10 ? Db10 : Db11, branchId, new Dictionary<string, string> { { "ManualSyncMode", manualSyncMode.ToString() } });
            }
        }
    }
}

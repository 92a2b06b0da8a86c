/*
 * Exercises the inventory handlers and the recompute query batch against the test database as
 * branch 10. The constructor empties every table these features touch, then seeds three products,
 * one posted receipt and one posted sale. That gives known starting stock: 7 of 101, 15 of 102 and
 * none of 103. clickMenu drives a handler through MainForm with its dialogs answered, and stock
 * reads branch 10's stock as tab-separated text for string comparison. Tests that change a user,
 * the trigger or the BranchId setting restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AutoSync.BackgroundWorkers;
using AutoSync.Views;
using Xunit;

namespace AutoSync.Tests
{
    /// <summary>
    /// Tools > Reset Inventory to Zero and Tools > Recompute Inventory.
    /// </summary>
    public class InventoryTests
    {
        private static readonly string Db = TestEnvironment.Database;

        public InventoryTests()
        {
            TestEnvironment.Init();
            // The deletes must run before the inserts so the fixed wid and headid value 1 can be
            // reused by each test, and by the rows a test adds against these heads.
            TestEnvironment.Sql(Db, @"
                DELETE FROM `product`; DELETE FROM `sync`;
                DELETE FROM `purchasereceivehead`; DELETE FROM `purchasereceivedetail`;
                DELETE FROM `purchasereturnhead`; DELETE FROM `purchasereturndetail`;
                DELETE FROM `saleshead`; DELETE FROM `salesdetail`;
                DELETE FROM `stockdeliveryhead`; DELETE FROM `stockdeliverydetail`;
                DELETE FROM `damagehead`; DELETE FROM `damagedetail`;
                DELETE FROM `productinventoryadjust`; DELETE FROM `productbranchinventory`;
                DELETE FROM `productinventorylog`; DELETE FROM `producttransactionsummary`;
                INSERT INTO `product` (`wid`, `show`) VALUES (101, 1), (102, 1), (103, 1);
                -- received 5 x 2 of 101 and 20 of 102; sold 3 of 101 and 5 of 102
                INSERT INTO `purchasereceivehead` (`wid`, `branchid`, `receivedate`, `show`, `status`) VALUES (1, 10, NOW(), 1, 1);
                INSERT INTO `purchasereceivedetail` (`headid`, `productid`, `quantity`, `bigquantity`) VALUES (1, 101, 5, 2), (1, 102, 20, 1);
                INSERT INTO `saleshead` (`wid`, `branchid`, `date`, `show`, `status`) VALUES (1, 10, NOW(), 1, 1);
                INSERT INTO `salesdetail` (`headid`, `productid`, `quantity`, `bigquantity`, `addbackqty`, `addbackbigqty`)
                    VALUES (1, 101, 3, 1, 0, 0), (1, 102, 5, 1, 0, 0);");
        }

        /// <summary>Clicks a Tools menu item of a started form, answering the warning with Yes,
        /// the user form with the given login and the message boxes with OK; returns the dialogs' texts.</summary>
        private static List<string> clickMenu(string handler, string userName = "admin", string password = "admin")
        {
            using (var form = new MainForm())
            {
                Assert.True(form.RunCheckers());
                // The form is disposed when this returns, after Dialogs.Answer has collected every
                // dialog's text.
                return Dialogs.Answer(() => Reflect.Click(form, handler), dialog =>
                {
                    // ProgressForm gets null, so it is never answered.
                    if (dialog is ProgressForm)
                        return null;
                    if (dialog is PasswordConfirmationForm)
                    {
                        Reflect.Field<TextBox>(dialog, "userNameTextBox").Text = userName;
                        Reflect.Field<TextBox>(dialog, "passwordTextBox").Text = password;
                        // The login is typed into the confirmation form's fields and OK is clicked
                        // at once.
                        Reflect.Field<Button>(dialog, "okButton").PerformClick();
                        return null;
                    }
                    // Yes answers the warning, and it is also what every message box receives.
                    return DialogResult.Yes;
                });
            }
        }

        private static string stock()
        {
            // Each row is productid and inv, with inv's four decimals, joined by tabs and
            // newlines; this is the exact text the assertions compare.
            return TestEnvironment.Sql(Db, "SELECT `productid`, `inv` FROM `productbranchinventory` WHERE `branchid` = 10 ORDER BY `productid`");
        }

        [Fact]
        public void RecomputeInventoryGivesEachProductTheStockItsRowsImply()
        {
            var dialogs = clickMenu("recomputeInventoryToolStripMenuItem_Click");

            Assert.Contains(dialogs, x => x.Contains("Recompute inventory successful!"));
            // 101 is 5 × 2 received less 3 × 1 sold, which gives 7. 102 is 20 less 5, which gives
            // 15. 103, with no rows, still gets a stock row of 0.
            Assert.Equal("101\t7.0000\n102\t15.0000\n103\t0.0000", stock());
            // Each recomputed stock is also logged as newinv.
            Assert.Equal("101\t7.0000\n102\t15.0000\n103\t0.0000", TestEnvironment.Sql(Db, "SELECT `productid`, `newinv` FROM `productinventorylog` ORDER BY `productid`"));
            // The summary keeps receipts and sales apart, and 103 gets no summary row since it had
            // no transactions.
            Assert.Equal("101\t10.0000\t3.0000\n102\t20.0000\t5.0000", TestEnvironment.Sql(Db,
                "SELECT `productid`, `purchasereceive`, `sales` FROM `producttransactionsummary` WHERE `branchid` = 10 ORDER BY `productid`"));
        }

        [Fact]
        public void StockIsReceiptsLessReturnsAndSalesPlusAddBacksTransfersInAndAdjustmentsLessDeliveriesAndDamage()
        {
            // Besides the 10 received and 3 sold: 1 returned to the supplier, a sales return of 2
            // put back on the shelf, 4 delivered to branch 11, 6 received from it, adjusted by +5
            // and 2 damaged. Rows of another branch or not posted count for nothing.
            TestEnvironment.Sql(Db, @"
                INSERT INTO `purchasereceivehead` (`wid`, `branchid`, `receivedate`, `show`, `status`) VALUES (2, 11, NOW(), 1, 1), (3, 10, NOW(), 1, 0);
                INSERT INTO `purchasereceivedetail` (`headid`, `productid`, `quantity`, `bigquantity`) VALUES (2, 101, 50, 1), (3, 101, 50, 1);
                INSERT INTO `purchasereturnhead` (`wid`, `branchid`, `orderdate`, `show`, `status`) VALUES (1, 10, NOW(), 1, 1);
                INSERT INTO `purchasereturndetail` (`headid`, `productid`, `quantity`, `bigquantity`) VALUES (1, 101, 1, 1);
                INSERT INTO `salesdetail` (`headid`, `productid`, `quantity`, `bigquantity`, `addbackqty`, `addbackbigqty`) VALUES (1, 101, -2, 1, 2, 1);
                INSERT INTO `stockdeliveryhead` (`wid`, `frombranchid`, `tobranchid`, `deliverydate`, `show`, `status`) VALUES (1, 10, 11, NOW(), 1, 1), (2, 11, 10, NOW(), 1, 1);
                INSERT INTO `stockdeliverydetail` (`headid`, `productid`, `quantity`, `bigquantity`, `recvqty`) VALUES (1, 101, 4, 1, 4), (2, 101, 6, 1, 6);
                INSERT INTO `productinventoryadjust` (`branchid`, `productid`, `changedquantity`, `status`) VALUES (10, 101, 5, 1), (10, 101, 100, 0);
                INSERT INTO `damagehead` (`wid`, `branchid`, `date`, `show`, `status`) VALUES (1, 10, NOW(), 1, 1);
                INSERT INTO `damagedetail` (`headid`, `productid`, `quantity`, `bigquantity`) VALUES (1, 101, 2, 1);");

            // Runs the batch directly, without the menu and its dialogs.
            RecomputeInventoryBackgroundWorker.GetRecomputeInventoryQueryBatch(10).ExecuteTransaction();

            // Only 101 moves, from 7 to 13. The branch 11 receipt and the unposted receipt would
            // each have added 50 if counted, and the unposted adjustment 100.
            Assert.Equal("101\t13.0000\n102\t15.0000\n103\t0.0000", stock());
        }

        [Fact]
        public void RecomputeQueuesTheRebuiltRowsForBranch10OnlyOnOtherBranches()
        {
            RecomputeInventoryBackgroundWorker.GetRecomputeInventoryQueryBatch(10, true).ExecuteTransaction();
            // Rebuilt on branch 10's own install, nothing is queued in sync.
            Assert.Equal(0, TestEnvironment.Count(Db, "sync"));

            // As a branch 11 install: its Settings.xml's BranchId is what the worker reads.
            var branchId = typeof(UserSettings).GetProperty("BranchId");
            branchId.SetValue(UserSettings.Instance, 11);
            try
            {
                // Moving the receipt to branch 11 gives that branch stock and summary rows of its
                // own.
                TestEnvironment.Sql(Db, "UPDATE `purchasereceivehead` SET `branchid` = 11");
                RecomputeInventoryBackgroundWorker.GetRecomputeInventoryQueryBatch(UserSettings.Instance.BranchId, true).ExecuteTransaction();
            }
            finally
            {
                // Set back so later tests run as branch 10.
                branchId.SetValue(UserSettings.Instance, 10);
            }

            // One productbranchinventory entry per product is queued for branch 10, including 103,
            // which has no movement.
            Assert.Equal("productbranchinventory\t101\t10\nproductbranchinventory\t102\t10\nproductbranchinventory\t103\t10", TestEnvironment.Sql(Db,
                "SELECT `tablename`, `wid`, `branchid` FROM `sync` WHERE `tablename` = 'productbranchinventory' ORDER BY `wid`"));
            // Every summary row that branch 11 built is queued for branch 10 under its id.
            Assert.Equal(TestEnvironment.Sql(Db, "SELECT `id` FROM `producttransactionsummary` WHERE `branchid` = 11 ORDER BY `id`"), TestEnvironment.Sql(Db,
                "SELECT `wid` FROM `sync` WHERE `tablename` = 'producttransactionsummary' AND `branchid` = 10 ORDER BY `wid`"));
            // Only 101 and 102 have receipts at branch 11, and the sales still belong to branch
            // 10, so there are two summary rows.
            Assert.Equal(2, TestEnvironment.Count(Db, "producttransactionsummary", "`branchid` = 11"));
        }

        [Fact]
        public void ResetInventoryToZeroAdjustsEveryStockToZeroAsTheConfirmingUser()
        {
            // The user's wid 7 is what the adjustment rows must record as userid.
            TestEnvironment.Sql(Db, "INSERT INTO `user` (`wid`, `username`, `password`) VALUES (7, 'clerk', 'secret')");
            try
            {
                var dialogs = clickMenu("resetInventoryToZeroToolStripMenuItem_Click", "clerk", "secret");

                Assert.Contains(dialogs, x => x.Contains("Reset inventory value to zero successful!"));
                Assert.Equal("101\t0.0000\n102\t0.0000\n103\t0.0000", stock());
                // Each product with stock gets an adjustment of minus that stock, keeping the old
                // value and the confirming user. 103, with no stock, gets no adjustment row.
                Assert.Equal("101\t-7.0000\t7.0000\t7\n102\t-15.0000\t15.0000\t7", TestEnvironment.Sql(Db,
                    "SELECT `productid`, `changedquantity`, `beforechangedqty`, `userid` FROM `productinventoryadjust` ORDER BY `productid`"));
                // The reset queues nothing for sync.
                Assert.Equal(0, TestEnvironment.Count(Db, "sync"));
            }
            finally
            {
                TestEnvironment.Sql(Db, "DELETE FROM `user` WHERE `wid` = 7");
            }

            // The trigger stands again and moves stock as before.
            TestEnvironment.Sql(Db, "INSERT INTO `productinventoryadjust` (`branchid`, `productid`, `changedquantity`, `status`) VALUES (10, 101, 4, 1)");
            // From 0 after the reset, the inserted +4 must leave 4, showing the after-insert
            // trigger is working again.
            Assert.Equal("4.0000", TestEnvironment.Sql(Db, "SELECT `inv` FROM `productbranchinventory` WHERE `branchid` = 10 AND `productid` = 101"));
        }

        [Fact]
        public void ResetInventoryToZeroWithoutATriggerChangesNothing()
        {
            // The 7 is inserted directly so there is a stock the failing reset must leave
            // untouched.
            TestEnvironment.Sql(Db, "DROP TRIGGER `productinventoryadjust_after_insert`;" +
                "INSERT INTO `productbranchinventory` (`branchid`, `productid`, `inv`) VALUES (10, 101, 7)");
            try
            {
                var dialogs = clickMenu("resetInventoryToZeroToolStripMenuItem_Click");

                Assert.Contains(dialogs, x => x.Contains("No triggers found"));
                Assert.Contains(dialogs, x => x.Contains("Reset inventory value to zero failed!"));
                Assert.Equal("101\t7.0000", stock());
                // No adjustment row is written when the trigger is missing.
                Assert.Equal(0, TestEnvironment.Count(Db, "productinventoryadjust"));
            }
            finally
            {
                var schema = File.ReadAllText(Path.Combine(TestEnvironment.BaseDirectory, "schema.sql"));
                // Runs schema.sql again from its first CREATE TRIGGER to the end, recreating the
                // dropped trigger for later tests.
                TestEnvironment.Sql(Db, schema.Substring(schema.IndexOf("CREATE TRIGGER")));
            }
        }
    }
}

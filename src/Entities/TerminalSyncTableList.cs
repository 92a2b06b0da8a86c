/*
 * Holds the fixed list of tables a terminal install syncs, built on the first access to Instance
 * and reused after that. Most master data flows main to sub with no id filter, while sales,
 * collections and readings flow sub to main. saleshead, collectionhead and posxyzread are the only
 * entries passed true as the final flag. LocalDatabaseVersion at that first access decides which
 * settings table is listed and whether approval_log is.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AutoSync.Entities
{
    /// <summary>
    /// Singleton BindingList for Table entities.
    /// Row by row readonly table list to be synced by this terminal. 
    /// For future reference, to insert a list to a row(s), use "this.AddRange(YourEnumerable)"
    /// </summary>
    public class TerminalSyncTableList : BindingList<Table>
    {
        private static TerminalSyncTableList _instance;
        public static TerminalSyncTableList Instance
        {
            get
            {
                // Built once, so a later change to LocalDatabaseVersion does not alter the list.
                if (_instance == null)
                {
                    _instance = new TerminalSyncTableList();
                }
                return _instance;
            }
        }

        private TerminalSyncTableList() : base()
        {
            this.Add(new Table("Product 产品", DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "product", false));
            this.Add(new Table("Department 品类", DatabaseIdSource.None, "", SyncType.MainToSub, "department", false));
            this.Add(new Table("Category 种类", DatabaseIdSource.None, "", SyncType.MainToSub, "category", false));
            this.Add(new Table("Customer 客户", DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "customer", false));
            this.Add(new Table("Member 会员", DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "member", false));
            this.Add(new Table("Member Rate 会员点率", DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "memberratehead", false));
            this.Add(new Table("Member Points 会员积分", DatabaseIdSource.None, "lastmodifieddate", SyncType.SubToMain, "memberpointtrans", false));
            this.Add(new Table("User 用户", DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "user", false));
            // Sales, cash denominations, readings and the terminal settings entry are filtered by
            // TerminalNoColumn, which in manual sync also matches the branch id.
            this.Add(new Table("Sales & Returns 销售与退货", DatabaseIdSource.TerminalNoColumn, "date", SyncType.SubToMain, "saleshead", true));
            this.Add(new Table("Collection 收账", DatabaseIdSource.BranchIdColumn, "collectiondate", SyncType.SubToMain, "collectionhead", true));
            this.Add(new Table("Product Quantity Promotion 产品数量优惠", DatabaseIdSource.BranchIdAndForBranchIdColumn, "lastmodifieddate", SyncType.MainToSub, "promoqty", false));
            this.Add(new Table("POS Promotion 收银台优惠套餐", DatabaseIdSource.BranchIdColumn, "lastmodifieddate", SyncType.MainToSub, "pospromotion", false));
            this.Add(new Table("Product Discount 产品折扣", DatabaseIdSource.BranchIdAndToBranchIdColumn, "lastmodifieddate", SyncType.MainToSub, "productdiscount", false));
            this.Add(new Table("Discount Type ", DatabaseIdSource.BranchIdColumn, "", SyncType.MainToSubAndSubToMain, "discounttype", false));
            this.Add(new Table("POS Cash Denomination 现金面额", DatabaseIdSource.TerminalNoColumn, "datecreated", SyncType.MainToSubAndSubToMain, "poscashdenomination", false));
            this.Add(new Table("POS Readings 收银台报告", DatabaseIdSource.TerminalNoColumn, "date", SyncType.SubToMain, "posxyzread", true));
            // Below version 3.1 the posreceiptsettings table is listed; from 3.1 the terminal
            // table takes its place, so exactly one of the two appears.
            if (Helpers.WelrinexDbHelper.LocalDatabaseVersion < 3.1m)
            {
                this.Add(new Table("POS Receipt Settings 收银台单的设置", DatabaseIdSource.TerminalNoColumn, "", SyncType.MainToSubAndSubToMain, "posreceiptsettings", false));
            }
            else
            {
                this.Add(new Table("Terminal 收银台号", DatabaseIdSource.TerminalNoColumn, "", SyncType.MainToSubAndSubToMain, "terminal", false));
            }
            this.Add(new Table("Branch 店口", DatabaseIdSource.None, "", SyncType.MainToSub, "branch", false));
            // approval_log is added only from local database version 3.8, and it flows sub to
            // main.
            if (Helpers.WelrinexDbHelper.LocalDatabaseVersion >= 3.8m)
            {
                this.Add(new Table("Approval Logs", DatabaseIdSource.None, "", SyncType.SubToMain, "approval_log", false));
            }
        }
    }
}

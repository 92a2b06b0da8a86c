/*
 * Holds the fixed list of tables a branch install syncs, built once on the first access to
 * Instance and shared after that. Each entry pairs a bilingual label with a DatabaseIdSource, a
 * column name or empty string, a SyncType and a lowercase table name. The final flag is false for
 * every entry here.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using AutoSync.Entities;

namespace AutoSync.Entities
{
    /// <summary>
    /// Singleton BindingList for Table entities.
    /// Row by row readonly table list to be synced by this branch. 
    /// For future reference, to insert a list to a row(s), use "this.AddRange(YourEnumerable)"
    /// </summary>
    public class BranchSyncTableList : BindingList<Table>
    {
        private static BranchSyncTableList _instance;
        public static BranchSyncTableList Instance
        {
            get
            {
                // Lazy creation means the constructor, and the UserSettings read it makes, runs
                // only once. A later change to ProductSyncMode does not alter the list.
                if (_instance == null)
                {
                    _instance = new BranchSyncTableList();
                }
                return _instance;
            }
        }

        private BranchSyncTableList() : base()
        {
            // ProductSyncMode changes only the product entry's SyncType: Branch gives All, while
            // MainOnly and any other value give MainToSub.
            ProductSyncMode p = UserSettings.Instance.ProductSyncMode;
            switch (p)
            {
                case ProductSyncMode.MainOnly:
                    this.Add(new Table("Product 产品", DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "product", false));
                    break;

                case ProductSyncMode.Branch:
                    this.Add(new Table("Product 产品", DatabaseIdSource.None, "lastmodifieddate", SyncType.All, "product", false));
                    break;

                default:
                    this.Add(new Table("Product 产品", DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "product", false));
                    break;
            }
            // The reference tables from here to bank account flow main to sub, except customer,
            // member, member rate and user, which use All, and member points, which uses
            // SubToMain. Customer, member and user are filtered by Wid.
            this.Add(new Table("Brand 品牌", DatabaseIdSource.None, "", SyncType.MainToSub, "brand", false));
            this.Add(new Table("Department 品类", DatabaseIdSource.None, "", SyncType.MainToSub, "department", false));
            this.Add(new Table("Category 种类", DatabaseIdSource.None, "", SyncType.MainToSub, "category", false));
            this.Add(new Table("Supplier 供应商", DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "supplier", false));
            this.Add(new Table("Customer 客户", DatabaseIdSource.Wid, "lastmodifieddate", SyncType.All, "customer", false));
            this.Add(new Table("Member 会员", DatabaseIdSource.Wid, "lastmodifieddate", SyncType.All, "member", false));
            this.Add(new Table("Member Rate 会员点率", DatabaseIdSource.None, "lastmodifieddate", SyncType.All, "memberratehead", false));
            this.Add(new Table("Member Points 会员积分", DatabaseIdSource.BranchIdColumn, "lastmodifieddate", SyncType.SubToMain, "memberpointtrans", false));
            this.Add(new Table("User 用户", DatabaseIdSource.Wid, "lastmodifieddate", SyncType.All, "user", false));
            this.Add(new Table("Bank Account 银行账号", DatabaseIdSource.None, "", SyncType.MainToSub, "bankaccount", false));
            
            // Purchase orders and returns are filtered by branchid or forbranch, and stock
            // requests and deliveries by either branch column. The other transaction entries up to
            // price adjust are filtered by branchid alone.
            this.Add(new Table("Purchase Order 采购", DatabaseIdSource.BranchIdAndForBranchColumn, "orderdate", SyncType.All, "purchasehead", false));
            
            this.Add(new Table("Purchase Receive 收货", DatabaseIdSource.BranchIdColumn, "receivedate", SyncType.All, "purchasereceivehead", false));
            
            this.Add(new Table("Payment 支付", DatabaseIdSource.BranchIdColumn, "paymentdate", SyncType.MainToSubAndSubToMain, "paymenthead", false));
            
            this.Add(new Table("Purchase Return 退货", DatabaseIdSource.BranchIdAndForBranchColumn, "orderdate", SyncType.SubToMain, "purchasereturnhead", false));
            this.Add(new Table("Other Payment 其它开销", DatabaseIdSource.BranchIdColumn, "paymentdate", SyncType.SubToMain, "otherpayment", false));
            this.Add(new Table("Damaged Product 折损的产品", DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "damagehead", false));
            this.Add(new Table("Sales & Returns 销售与退货", DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "saleshead", false));
            this.Add(new Table("Sales Order 客户订货列表", DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "salesorderhead", false));
            this.Add(new Table("Counter 结账单", DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "counterhead", false));
            this.Add(new Table("Collection 收账", DatabaseIdSource.BranchIdColumn, "collectiondate", SyncType.MainToSubAndSubToMain, "collectionhead", false));
            this.Add(new Table("Other Receives 其它收入", DatabaseIdSource.BranchIdColumn, "receivedate", SyncType.SubToMain, "otherreceive", false));
            
            this.Add(new Table("Stock Requests 要求货物", DatabaseIdSource.FromBranchAndToBranchIdColumn, "orderdate", SyncType.All, "requesthead", false));

            this.Add(new Table("Stock Deliveries 货物发放", DatabaseIdSource.FromBranchAndToBranchIdColumn, "deliverydate", SyncType.All, "stockdeliveryhead", false));
            this.Add(new Table("Product Inventory Adjustment 货物数量调整", DatabaseIdSource.BranchIdColumn, "datecreated", SyncType.SubToMain, "productinventoryadjust", false));
            this.Add(new Table("Bank Transactions 银行交易", DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "banktransaction", false));
            this.Add(new Table("Product Price Adjust 产品换价要求", DatabaseIdSource.BranchIdColumn, "requestdate", SyncType.MainToSubAndSubToMain, "priceadjust", false));
            // promoqty and productdiscount use the forbranchid and tobranchid variants. In manual
            // sync on a branch install these match rows the branch owns or that are aimed at it.
            this.Add(new Table("Product Quantity Promotion 产品数量优惠", DatabaseIdSource.BranchIdAndForBranchIdColumn, "lastmodifieddate", SyncType.All, "promoqty", false));
            this.Add(new Table("POS Promotion 收银台优惠套餐", DatabaseIdSource.BranchIdColumn, "lastmodifieddate", SyncType.SubToMain, "pospromotion", false));
            this.Add(new Table("Product Discount 产品折扣", DatabaseIdSource.BranchIdAndToBranchIdColumn, "lastmodifieddate", SyncType.All, "productdiscount", false));
            // The names productbranchinventory and producttransactionsummary match cases in
            // ManualSyncBackgroundWorker's column switch, which queues them by productid and id
            // rather than wid.
            this.Add(new Table("Product Branch Inventory 分店库存数量", DatabaseIdSource.BranchIdColumn, "", SyncType.All, "productbranchinventory", false));
            this.Add(new Table("Product Transaction Summary 分店详细库存", DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "producttransactionsummary", false));
            this.Add(new Table("POS Cash Denomination 现金面额", DatabaseIdSource.BranchIdColumn, "", SyncType.SubToMain, "poscashdenomination", false));
            // Branch comes last, flows only main to sub and has no id filter.
            this.Add(new Table("Branch 店口", DatabaseIdSource.None, "", SyncType.MainToSub, "branch", false));
        }
    }
}

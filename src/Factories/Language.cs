/*
 * Defines one constant display label for each synced data set. Most labels are an English name
 * followed by a space and a Chinese name. Because each value is const, it is copied into the code
 * that uses it at compile time, so changing a label means rebuilding the assemblies that read it.
 * Three labels, the POSD ones, are built from another label instead of being written out.
 */
namespace AutoSync.Factories
{
    /// <summary>
    /// Display names of the synced tables, as the table lists in Entities show them.
    /// </summary>
    public static class Language
    {
        public const string SyncProduct = "Product 产品";
        public const string SyncBrand = "Brand 品牌";
        public const string SyncDepartment = "Department 品类";
        public const string SyncCategory = "Category 种类";
        public const string SyncSupplier = "Supplier 供应商";
        public const string SyncCustomer = "Customer 客户";
        public const string SyncMember = "Member 会员";
        public const string SyncMemberRate = "Member Rate 会员点率";
        public const string SyncMemberPointTransactions = "Member Points 会员积分";
        public const string SyncUser = "User 用户";
        public const string SyncBankAccount = "Bank Account 银行账号";
        public const string SyncPurchaseOrder = "Purchase Order 采购";
        public const string SyncPurchaseReceive = "Purchase Receive 收货";
        public const string SyncPayment = "Payment 支付";
        public const string SyncPurchaseReturn = "Purchase Return 退货";
        public const string SyncOtherPayment = "Other Payment 其它开销";
        public const string SyncDamagedProduct = "Damaged Product 折损的产品";
        public const string SyncSales = "Sales & Returns 销售与退货";
        /// <summary>
        /// This label is derived from SyncSales, so renaming the base label renames this one too:
        /// it becomes "Sales &amp; Returns 销售与退货 POSD", with one space before the suffix.
        /// </summary>
        public const string SyncSalesPosd = SyncSales + " POSD";
        public const string SyncSalesOrder = "Sales Order 客户订货列表";
        public const string SyncCounter = "Counter 结账单";
        public const string SyncCollectionHead = "Collection 收账";
        public const string SyncCollectionHeadPosd = SyncCollectionHead + " POSD";
        public const string SyncOtherReceive = "Other Receives 其它收入";
        public const string SyncStockRequest = "Stock Requests 要求货物";
        public const string SyncStockDelivery = "Stock Deliveries 货物发放";
        public const string SyncProductInventoryAdjustment = "Product Inventory Adjustment 货物数量调整";
        public const string SyncBankTransaction = "Bank Transactions 银行交易";
        public const string SyncProductPrice = "Product Price Adjust 产品换价要求";
        public const string SyncPromoQty = "Product Quantity Promotion 产品数量优惠";
        public const string SyncPOSPromotion = "POS Promotion 收银台优惠套餐";
        public const string SyncProductDiscount = "Product Discount 产品折扣";
        /// <summary>
        /// This label has no second-language part and ends with a space. Any code that matches it
        /// by exact text must include that space.
        /// </summary>
        public const string SyncDiscountType = "Discount Type ";
        public const string SyncProductBranchInventory = "Product Branch Inventory 分店库存数量";
        public const string SyncProductTransactionSummary = "Product Transaction Summary 分店详细库存";
        public const string SyncPOSCashDenomination = "POS Cash Denomination 现金面额";
        public const string SyncPOSReadings = "POS Readings 收银台报告";
        public const string SyncPOSReadingsPosd = SyncPOSReadings + " POSD";
        public const string SyncPOSReceiptSettings = "POS Receipt Settings 收银台单的设置";
        public const string SyncTerminalNo = "Terminal 收银台号";
        public const string SyncBranch = "Branch 店口";
        /// <summary>
        /// This label is English only; unlike most of the others it has no Chinese part after it.
        /// </summary>
        public const string SyncApprovalLogs = "Approval Logs";
    }
}

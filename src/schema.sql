-- Tables and columns the AutoSync code reads and writes (MariaDB 10.11, sql_mode '').
-- Load into a new database: mysql -h127.0.0.1 -uautosync -pautosync <db> < src/schema.sql
-- Every synced table has `id` (local key) and `wid` (the row's id across databases).

-- Sync machinery
CREATE TABLE `config` (`particular` VARCHAR(50), `value` VARCHAR(255));
CREATE TABLE `sync` (`id` INT AUTO_INCREMENT PRIMARY KEY, `tablename` VARCHAR(64), `wid` BIGINT, `branchid` INT, KEY (`wid`));
CREATE TABLE `terminalsync` (`id` INT AUTO_INCREMENT PRIMARY KEY, `tablename` VARCHAR(64), `wid` BIGINT, `terminalno` INT, KEY (`wid`));
CREATE TABLE `branch` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` INT, `name` VARCHAR(255), `show` INT, `isremote` INT,
    `sqlserver` VARCHAR(255), `localnetworkip` VARCHAR(255), `sqlport` VARCHAR(10), `sqldatabase` VARCHAR(255),
    `sqlusername` VARCHAR(255), `sqlpassword` VARCHAR(255), KEY (`wid`));
CREATE TABLE `terminal` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `terminalno` INT, `branchid` INT,
    `sqlserver` VARCHAR(255), `sqlport` VARCHAR(10), `sqldatabase` VARCHAR(255),
    `sqlusername` VARCHAR(255), `sqlpassword` VARCHAR(255), KEY (`wid`));

-- Master data
CREATE TABLE `product` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `name` VARCHAR(255), `show` INT, `lastmodifieddate` DATETIME, KEY (`wid`));
CREATE TABLE `branchprice` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `productid` BIGINT, `price` DECIMAL(18,4), KEY (`wid`));
CREATE TABLE `brand` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, KEY (`wid`));
CREATE TABLE `department` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, KEY (`wid`));
CREATE TABLE `category` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, KEY (`wid`));
CREATE TABLE `supplier` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `lastmodifieddate` DATETIME, KEY (`wid`));
CREATE TABLE `customer` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `lastmodifieddate` DATETIME, KEY (`wid`));
CREATE TABLE `member` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `lastmodifieddate` DATETIME, KEY (`wid`));
CREATE TABLE `memberratehead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `lastmodifieddate` DATETIME, KEY (`wid`));
CREATE TABLE `memberratedetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, KEY (`wid`));
CREATE TABLE `memberpointtrans` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `lastmodifieddate` DATETIME, KEY (`wid`));
CREATE TABLE `user` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `username` VARCHAR(255), `password` VARCHAR(255),
    `lastmodifieddate` DATETIME, KEY (`wid`));
CREATE TABLE `userpermission` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `userid` BIGINT, `code` VARCHAR(64), KEY (`wid`));
CREATE TABLE `userbranch` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `userid` BIGINT, `branchid` INT, KEY (`wid`));
CREATE TABLE `bankaccount` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, KEY (`wid`));
CREATE TABLE `banktransaction` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `date` DATETIME, KEY (`wid`));
CREATE TABLE `priceadjust` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `requestdate` DATETIME, KEY (`wid`));
CREATE TABLE `promoqty` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `forbranchid` INT, `lastmodifieddate` DATETIME, KEY (`wid`));
CREATE TABLE `pospromotion` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `lastmodifieddate` DATETIME, KEY (`wid`));
CREATE TABLE `productdiscount` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `tobranchid` INT, `lastmodifieddate` DATETIME, KEY (`wid`));
CREATE TABLE `discounttype` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, KEY (`wid`));
CREATE TABLE `discounthierarchy` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `discountid` BIGINT, KEY (`wid`));
CREATE TABLE `approval_log` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, KEY (`wid`));

-- Purchasing
CREATE TABLE `purchasehead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `forbranch` INT, `orderdate` DATETIME, KEY (`wid`));
CREATE TABLE `purchasedetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, KEY (`wid`));
CREATE TABLE `purchasereceivehead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `receivedate` DATETIME,
    `show` INT, `status` INT, KEY (`wid`));
CREATE TABLE `purchasereceivedetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, `productid` BIGINT,
    `quantity` DECIMAL(18,4), `bigquantity` DECIMAL(18,4), KEY (`wid`));
CREATE TABLE `purchasereturnhead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `forbranch` INT, `orderdate` DATETIME,
    `show` INT, `status` INT, KEY (`wid`));
CREATE TABLE `purchasereturndetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, `productid` BIGINT,
    `quantity` DECIMAL(18,4), `bigquantity` DECIMAL(18,4), KEY (`wid`));
CREATE TABLE `paymenthead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `paymentdate` DATETIME, KEY (`wid`));
CREATE TABLE `paymentdetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, KEY (`wid`));
CREATE TABLE `paymentdr` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, `orderrecvid` BIGINT, KEY (`wid`));
CREATE TABLE `issuecheck` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `referenceno` BIGINT, `reference` INT, KEY (`wid`));
CREATE TABLE `otherpayment` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `paymentdate` DATETIME, KEY (`wid`));

-- Sales and collections
CREATE TABLE `saleshead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `terminalno` INT, `date` DATETIME,
    `show` INT, `status` INT, KEY (`wid`));
CREATE TABLE `salesdetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, `productid` BIGINT,
    `quantity` DECIMAL(18,4), `bigquantity` DECIMAL(18,4), `addbackqty` DECIMAL(18,4), `addbackbigqty` DECIMAL(18,4), KEY (`wid`));
CREATE TABLE `salesdetaildiscounts` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `salesdetailwid` BIGINT, KEY (`wid`));
CREATE TABLE `salesdetailmemo` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `salesdetailwid` BIGINT, KEY (`wid`));
CREATE TABLE `salesheaddiscounts` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `salesheadwid` BIGINT, KEY (`wid`));
CREATE TABLE `transactioncutoffs` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `salesheadwid` BIGINT, KEY (`wid`));
CREATE TABLE `seniorpwd_details` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `salesheadwid` BIGINT, KEY (`wid`));
CREATE TABLE `salesorderhead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `date` DATETIME, KEY (`wid`));
CREATE TABLE `salesorderdetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, KEY (`wid`));
CREATE TABLE `counterhead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `date` DATETIME, KEY (`wid`));
CREATE TABLE `counterdetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, KEY (`wid`));
CREATE TABLE `collectionhead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `collectiondate` DATETIME, KEY (`wid`));
CREATE TABLE `collectionsales` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, `saleswid` BIGINT, KEY (`wid`));
CREATE TABLE `collectiondetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, KEY (`wid`));
CREATE TABLE `receivecheck` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `referenceno` BIGINT, `reference` INT, KEY (`wid`));
CREATE TABLE `poscardpayment` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `collectiondetailid` BIGINT, KEY (`wid`));
CREATE TABLE `posgiftcheque` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `chequeid` BIGINT, `collectiondetailid` BIGINT, KEY (`wid`));
CREATE TABLE `posgiftchequepayment` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `collectiondetailid` BIGINT, KEY (`wid`));
CREATE TABLE `posmobilepayments` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `detailid` BIGINT, KEY (`wid`));
CREATE TABLE `otherreceive` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `receivedate` DATETIME, KEY (`wid`));
CREATE TABLE `poscashdenomination` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `terminalno` INT, `datecreated` DATETIME, KEY (`wid`));
CREATE TABLE `posxyzread` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `terminalno` INT, `readcount` INT, `readtype` INT,
    `date` DATETIME, KEY (`wid`));
CREATE TABLE `posreceiptsettings` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `terminalno` INT, KEY (`wid`));

-- Stock
CREATE TABLE `requesthead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `frombranchid` INT, `tobranchid` INT, `orderdate` DATETIME, KEY (`wid`));
CREATE TABLE `requestdetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, KEY (`wid`));
CREATE TABLE `stockdeliveryhead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `frombranchid` INT, `tobranchid` INT, `deliverydate` DATETIME,
    `lastmodifieddate` DATETIME, `show` INT, `status` INT, KEY (`wid`));
CREATE TABLE `stockdeliverydetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, `productid` BIGINT,
    `quantity` DECIMAL(18,4), `bigquantity` DECIMAL(18,4), `recvqty` DECIMAL(18,4), KEY (`wid`));
CREATE TABLE `damagehead` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `date` DATETIME, `show` INT, `status` INT, KEY (`wid`));
CREATE TABLE `damagedetail` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `headid` BIGINT, `productid` BIGINT,
    `quantity` DECIMAL(18,4), `bigquantity` DECIMAL(18,4), KEY (`wid`));
CREATE TABLE `productinventoryadjust` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `productid` BIGINT,
    `changedquantity` DECIMAL(18,4), `beforechangedqty` DECIMAL(18,4), `datecreated` DATETIME, `userid` BIGINT,
    `istransfer` INT, `status` INT, `memo` VARCHAR(255), KEY (`wid`));
CREATE TABLE `productbranchinventory` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `productid` BIGINT,
    `inv` DECIMAL(18,4), `date` DATETIME, KEY (`wid`));
CREATE TABLE `productinventorylog` (`id` INT AUTO_INCREMENT PRIMARY KEY, `productid` BIGINT, `branchid` INT, `date` DATETIME,
    `qty` DECIMAL(18,4), `newinv` DECIMAL(18,4), `type` INT, `referencewid` BIGINT);
CREATE TABLE `producttransactionsummary` (`id` INT AUTO_INCREMENT PRIMARY KEY, `wid` BIGINT, `branchid` INT, `date` DATETIME, `productid` BIGINT,
    `purchasereceive` DECIMAL(18,4), `purchasereturn` DECIMAL(18,4), `sales` DECIMAL(18,4), `salesreturn` DECIMAL(18,4),
    `stockdelivery` DECIMAL(18,4), `stockreceive` DECIMAL(18,4), `adjust_inc` DECIMAL(18,4), `adjust_dec` DECIMAL(18,4),
    `damage` DECIMAL(18,4), KEY (`wid`));

-- _posd twins: the same columns as their base tables, synced as tables of their own
CREATE TABLE `saleshead_posd` LIKE `saleshead`;
CREATE TABLE `salesdetail_posd` LIKE `salesdetail`;
CREATE TABLE `collectionhead_posd` LIKE `collectionhead`;
CREATE TABLE `collectionsales_posd` LIKE `collectionsales`;
CREATE TABLE `collectiondetail_posd` LIKE `collectiondetail`;
CREATE TABLE `receivecheck_posd` LIKE `receivecheck`;
CREATE TABLE `poscardpayment_posd` LIKE `poscardpayment`;
CREATE TABLE `posxyzread_posd` LIKE `posxyzread`;

-- Every adjustment moves the branch's stock of the product (Reset Inventory to Zero drops and
-- recreates the triggers of this table).
CREATE TRIGGER `productinventoryadjust_after_insert` AFTER INSERT ON `productinventoryadjust` FOR EACH ROW
    UPDATE `productbranchinventory` SET `inv` = `inv` + NEW.`changedquantity`
    WHERE `productid` = NEW.`productid` AND `branchid` = NEW.`branchid`;

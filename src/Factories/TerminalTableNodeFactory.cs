using AutoSync.Entities;
using System;
using System.Linq;

namespace AutoSync.Factories
{
    public class TerminalTableNodeFactory : ITableNodeFactory
    {
        /// <summary>
        /// Gets the main DB version.
        /// </summary>
        public decimal DbVersion { get; private set; }

        /// <summary>
        /// Creates an instance of the class.
        /// </summary>
        /// <param name="dbVersion">The Main DB version.</param>
        public TerminalTableNodeFactory(decimal dbVersion)
        {
            this.DbVersion = dbVersion;
        }

        /// <summary>
        /// Creates a table node of a table.
        /// </summary>
        /// <param name="tableName">The name of the table.</param>
        /// <param name="fromBranchId">useful if product branch inventory</param>
        /// <returns>The table node requested.</returns>
        /// <exception cref="Exception">Thrown for the unknown table node.</exception>
        public TableNode CreateTableNode(string tableName, int fromBranchId)
        {
            switch (tableName)
            {
                case "collectionhead":
                    {
                        var cheque = new TableNode("receivecheck", "wid", "referenceno", new string[] { "reference = 1" });
                        var card = new TableNode("poscardpayment", "wid", "collectiondetailid");
                        var gchq = new TableNode("posgiftcheque", Common.EmptyString, new string[] { "chequeid", "collectiondetailid" }, "collectiondetailid");
                        var chqp = new TableNode("posgiftchequepayment", "wid", "collectiondetailid");
                        var movl = new TableNode("posmobilepayments", "id", "detailid");

                        var dnode = new TableNode("collectiondetail", "wid", "headid")
                            .AddChild(cheque)
                            .AddChild(card)
                            .AddChild(gchq)
                            .AddChild(chqp);

                        // The threshold here is 4.01, not the 4.0 the branch factory uses.
                        if (DbVersion >= new decimal(4.01))
                        {
                            dnode.AddChild(movl);
                        }

                        var chead = new TableNode("collectionhead", "wid")
                            .AddChild(new TableNode("collectionsales", Common.EmptyString, new string[] { "headid", "saleswid" }, "headid"))
                            .AddChild(dnode);

                        return chead;
                    }
                case "paymenthead":
                    {
                        var cheque = new TableNode("issuecheck", "wid", "referenceno", new string[] { "reference = 1" });
                        var pydn = new TableNode("paymentdetail", "wid", "headid").AddChild(cheque);
                        var prdr = new TableNode("paymentdr", Common.EmptyString, new string[] { "headid", "orderrecvid" }, "headid");
                        var phead = new TableNode("paymenthead", "wid").AddChild(prdr).AddChild(pydn);

                        return phead;
                    }
                case "saleshead":
                // All four sales variants share the same child layout.
                case "saleshead_wo":
                case "saleshead_posd":
                case "saleshead_wo_posd":
                    {
                        // At version 2.91 or below the plain saleshead node is returned whatever
                        // variant was asked for.
                        if (DbVersion <= new decimal(2.91))
                        {
                            return new TableNode("saleshead", "wid")
                                .AddChild(new TableNode("salesdetail", "wid", "headid"));
                        }

                        var sdet = new TableNode("salesdetail", "wid", "headid")
                            .AddChild(new TableNode("salesdetaildiscounts", "id", "salesdetailwid"))
                            .AddChild(new TableNode("salesdetailmemo", "id", "salesdetailwid"));


                        // tableName keeps the variant name, for example saleshead_posd, while the
                        // children stay the same.
                        return new TableNode(tableName, "wid")
                            .AddChild(sdet)
                            .AddChild(new TableNode("salesheaddiscounts", "id", "salesheadwid"))
                            .AddChild(new TableNode("transactioncutoffs", "id", "salesheadwid"))
                            .AddChild(new TableNode("seniorpwd_details", "id", "salesheadwid"));
                    }
                case "user":
                    return new TableNode("user", "wid")
                        .AddChild(new TableNode("userpermission", Common.EmptyString, new string[] { "userid", "code" }, "userid"))
                        .AddChild(new TableNode("userbranch", Common.EmptyString, new string[] { "userid", "branchid" }, "userid"));
                case "product":
                    {
                        if (UserSettings.Instance.ProductSyncMode == ProductSyncMode.MainOnly) // Sync all products to all branches.
                        {
                            return new TableNode("product", "wid")
                                .AddChild(new TableNode("branchprice", Common.EmptyString, new string[] { "branchid", "productid" }, "productid",
                                    null, (UserSettings.Instance.SkipOutletProducts ? TableNodeOptions.SkipIfOutlet : TableNodeOptions.None) |
                                          (UserSettings.Instance.BranchPricesToSync.Count() == 0 ? TableNodeOptions.None : TableNodeOptions.UpdateOnly) | TableNodeOptions.SkipNode));
                        }
                        else if (UserSettings.Instance.ProductSyncMode == ProductSyncMode.Branch) // Sync each product to different branch.
                        {
                            // Unlike the branch factory, branch prices here are not marked
                            // ForUpdate.
                            return new TableNode("product", "wid", Common.EmptyString, new string[0], TableNodeOptions.SkipNode)
                                .AddChild(new TableNode("branchprice", Common.EmptyString, new string[] { "branchid", "productid" }, "productid",
                                    null, TableNodeOptions.SkipNode | (UserSettings.Instance.SkipOutletProducts ? TableNodeOptions.SkipIfOutlet : TableNodeOptions.None)));
                        }

                        return null;
                    }

                case "otherpayment":
                    {
                        var cheque = new TableNode("issuecheck", "wid", "referenceno", new string[] { "reference = 2" });
                        return new TableNode("otherpayment", "wid").AddChild(cheque);
                    }

                case "otherreceive":
                    {
                        var cheque = new TableNode("receivecheck", "wid", "referenceno", new string[] { "reference = 2" });
                        return new TableNode("otherreceive", "wid").AddChild(cheque);
                    }

                case "counterhead":
                    {
                        var cd = new TableNode("counterdetail", "wid", "headid");
                        var ch = new TableNode("counterhead", "wid").AddChild(cd);

                        return ch;
                    }
                case "damagehead":
                    return new TableNode("damagehead", "wid").AddChild(new TableNode("damagedetail", "wid", "headid"));
                case "memberratehead":
                    return new TableNode("memberratehead", "wid").AddChild(new TableNode("memberratedetail", "wid", "headid"));

                case "purchasehead":
                    return new TableNode("purchasehead", "wid").AddChild(new TableNode("purchasedetail", "wid", "headid"));
                case "purchasereceivehead":
                    return new TableNode("purchasereceivehead", "wid").AddChild(new TableNode("purchasereceivedetail", "wid", "headid"));
                case "purchasereturnhead":
                    return new TableNode("purchasereturnhead", "wid").AddChild(new TableNode("purchasereturndetail", "wid", "headid"));
                case "requesthead":
                    return new TableNode("requesthead", "wid").AddChild(new TableNode("requestdetail", "wid", "headid"));
                case "stockdeliveryhead":
                    return new TableNode("stockdeliveryhead", "wid", Common.EmptyString, new string[0], TableNodeOptions.ForUpdate).AddChild(new TableNode("stockdeliverydetail", "wid", "headid", new string[0], TableNodeOptions.ForUpdate));
                case "salesorderhead":
                    return new TableNode("salesorderhead", "wid").AddChild(new TableNode("salesorderdetail", "wid", "headid"));
                case "discounttype":
                    return new TableNode("discounttype", "wid").AddChild(new TableNode("discounthierarchy", "discountid", "discountid"));
                case "productbranchinventory":
                    // The link column is null here, where the branch factory passes an empty
                    // string.
                    return new TableNode("productbranchinventory", "productid", new string[] { "branchid", "productid" }, null, new string[] { "branchid = " + fromBranchId });
                case "producttransactionsummary":
                    return new TableNode("producttransactionsummary", "id", new string[] { "productid", "date" }, null, new string[] { "branchid = " + fromBranchId }, TableNodeOptions.HasNoBranchInvariantId);
                case "branch":
                case "bankaccount":
                case "banktransaction":
                case "brand":
                case "category":
                case "department":
                case "customer":
                case "member":
                case "issuecheck":
                case "promoqty":
                case "receivecheck":
                case "supplier":
                case "memberpointtrans":
                case "poscashdenomination":
                case "pospromotion":
                case "priceadjust":
                case "productdiscount":
                case "productinventoryadjust":
                    return new TableNode(tableName, "wid");


                default:
                    break;
            }

            // An unknown table name, including a variant not listed above, throws here.
            throw new Exception("TableFactory: Table '" + tableName + "' not found");
        }
    }
}

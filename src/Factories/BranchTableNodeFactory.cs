/*
 * Maps a table name to a tree of TableNode objects: a head table plus the child tables linked to
 * it, such as detail rows, cheques and discounts. Each call switches on the name, builds new nodes
 * and attaches children with AddChild, whose return value lets the calls chain. DbVersion from the
 * constructor gates version-specific children, and the global UserSettings.Instance shapes the
 * product tree. The fromBranchId argument is turned into filter text for the two per-branch
 * summary tables. Flat tables get a single wid node, and unknown names throw.
 */
using AutoSync.Entities;
using System;
using System.Linq;

namespace AutoSync.Factories
{
    public class BranchTableNodeFactory : ITableNodeFactory
    {
        /// <summary>
        /// Gets the main DB version.
        /// </summary>
        public decimal DbVersion { get; private set; }

        /// <summary>
        /// Creates an instance of the class.
        /// </summary>
        /// <param name="dbVersion">The Main DB version.</param>
        public BranchTableNodeFactory(decimal dbVersion)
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
            // Each case builds a fresh tree on every call, so no nodes are shared between calls.
            // Names without a case break out of the switch and reach the throw at the end.
            switch (tableName)
            {
                case "collectionhead":
                    {
                        // Cheques hang under collection details, linked by referenceno and limited
                        // by the literal condition text reference = 1. The otherreceive case uses
                        // the same table with reference = 2.
                        var cheque = new TableNode("receivecheck", "wid", "referenceno", new string[] { "reference = 1" });
                        var card = new TableNode("poscardpayment", "wid", "collectiondetailid");
                        // posgiftcheque has no single id column, so it is given Common.EmptyString
                        // plus the column pair chequeid and collectiondetailid. The same shape is
                        // used for collectionsales, paymentdr, userpermission and userbranch.
                        var gchq = new TableNode("posgiftcheque", Common.EmptyString, new string[] { "chequeid", "collectiondetailid" }, "collectiondetailid");
                        var chqp = new TableNode("posgiftchequepayment", "wid", "collectiondetailid");
                        var movl = new TableNode("posmobilepayments", "id", "detailid");

                        var dnode = new TableNode("collectiondetail", "wid", "headid")
                            .AddChild(cheque)
                            .AddChild(card)
                            .AddChild(gchq)
                            .AddChild(chqp);

                        // movl is always created but attached only when DbVersion is at least 4.0.
                        // For example, 3.9 leaves collection details with four children and 4.0
                        // gives five. The AddChild result is ignored here, so attaching relies on
                        // the call's effect on dnode itself.
                        if (DbVersion >= new decimal(4.0))
                        {
                            dnode.AddChild(movl);
                        }
                            

                        // The head node is the root of the tree. collectionsales and the detail
                        // subtree, already filled with its own children, are attached under it.
                        var chead = new TableNode("collectionhead", "wid")
                            .AddChild(new TableNode("collectionsales", Common.EmptyString, new string[] { "headid", "saleswid" }, "headid"))
                            .AddChild(dnode);

                        return chead;
                    }
                case "paymenthead":
                    {
                        var cheque = new TableNode("issuecheck", "wid", "referenceno", new string[] { "reference = 1" });
                        // The payment cheque uses issuecheck with reference = 1, while the
                        // otherpayment case uses the same table with reference = 2.
                        var pydn = new TableNode("paymentdetail", "wid", "headid").AddChild(cheque);
                        var prdr = new TableNode("paymentdr", Common.EmptyString, new string[] { "headid", "orderrecvid" }, "headid");
                        var phead = new TableNode("paymenthead", "wid").AddChild(prdr).AddChild(pydn);

                        return phead;
                    }
                case "saleshead":
                    {
                        // Versions up to and including 2.9 get only head and detail. Anything
                        // above, such as 3.0, also gets the discount, memo, cutoff and senior
                        // detail tables. TerminalTableNodeFactory switches at 3.1 instead, so
                        // DbVersion 3.0 gives the full tree here but the short one there.
                        if (DbVersion <= new decimal(2.9))
                        {
                            return new TableNode("saleshead", "wid")
                                .AddChild(new TableNode("salesdetail", "wid", "headid"));
                        }

                        // Detail-level discount and memo rows link to salesdetail through
                        // salesdetailwid, and head-level rows link through salesheadwid.
                        var sdet = new TableNode("salesdetail", "wid", "headid")
                            .AddChild(new TableNode("salesdetaildiscounts", "id", "salesdetailwid"))
                            .AddChild(new TableNode("salesdetailmemo", "id", "salesdetailwid"));


                        return new TableNode("saleshead", "wid")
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
                        // The product tree depends on the global UserSettings.Instance rather than
                        // on a value held by this factory, so a settings change alters the trees
                        // returned by later calls.
                        if (UserSettings.Instance.ProductSyncMode == ProductSyncMode.MainOnly) // Sync all products to all branches.
                        {
                            // The flags are OR-ed together. With SkipOutletProducts on and
                            // BranchPricesToSync empty, the branchprice options become
                            // SkipOutletData | SkipNode. A non-empty list adds BranchPriceFilter
                            // as well.
                            return new TableNode("product", "wid")
                                .AddChild(new TableNode("branchprice", Common.EmptyString, new string[] { "branchid", "productid" }, "productid",
                                    new string[0], (UserSettings.Instance.SkipOutletProducts ? TableNodeOptions.SkipOutletData : TableNodeOptions.None) |
                                          (UserSettings.Instance.BranchPricesToSync.Count() == 0 ? TableNodeOptions.None : TableNodeOptions.BranchPriceFilter) | TableNodeOptions.SkipNode));
                        }
                        else if (UserSettings.Instance.ProductSyncMode == ProductSyncMode.Branch) // Sync each product to different branch.
                        {
                            // In Branch mode the product node itself carries SkipNode. Its
                            // branchprice child adds ForUpdate alongside SkipNode and the optional
                            // SkipOutletData.
                            return new TableNode("product", "wid", Common.EmptyString, new string[0], TableNodeOptions.SkipNode)
                                .AddChild(new TableNode("branchprice", Common.EmptyString, new string[] { "branchid", "productid" }, "productid",
                                    new string[0], TableNodeOptions.SkipNode | TableNodeOptions.ForUpdate | (UserSettings.Instance.SkipOutletProducts ? TableNodeOptions.SkipOutletData : TableNodeOptions.None)));
                        }

                        // Any other ProductSyncMode returns null instead of throwing, so callers
                        // receive no tree for product.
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
                    // stockdeliveryhead is the only case here in which both the head and the
                    // detail node carry ForUpdate.
                    return new TableNode("stockdeliveryhead", "wid", Common.EmptyString, new string[0], TableNodeOptions.ForUpdate).AddChild(new TableNode("stockdeliverydetail", "wid", "headid", new string[0], TableNodeOptions.ForUpdate));
                case "salesorderhead":
                    return new TableNode("salesorderhead", "wid").AddChild(new TableNode("salesorderdetail", "wid", "headid"));
                case "discounttype":
                    return new TableNode("discounttype", "wid").AddChild(new TableNode("discounthierarchy", "discountid", "discountid"));
                case "productbranchinventory":
                    // The filter is built by concatenation, so fromBranchId 5 gives the condition
                    // text branchid = 5. This case and producttransactionsummary are the only ones
                    // that use fromBranchId.
                    return new TableNode("productbranchinventory", "productid", new string[] { "branchid", "productid" }, Common.EmptyString, new string[] { "branchid = " + fromBranchId });
                case "producttransactionsummary":
                    // Rows are identified by the productid and date pair, filtered to the given
                    // branch, and flagged HasNoBranchInvariantId.
                    return new TableNode("producttransactionsummary", "id", new string[] { "productid", "date" }, Common.EmptyString, new string[] { "branchid = " + fromBranchId }, TableNodeOptions.HasNoBranchInvariantId);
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
                    // Flat tables become a single childless node named by tableName with the wid
                    // column.
                    return new TableNode(tableName, "wid");


                default:
                    break;
            }

            // Reached for any name without a case, including null, because a null switch value
            // matches no case label.
            throw new Exception("TableFactory: Table '" + tableName + "' not found");
        }
    }
}

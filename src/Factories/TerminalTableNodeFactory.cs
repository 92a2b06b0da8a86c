/*
 * Maps a table name to the TableNode tree a terminal agent uses, much like the branch factory but
 * with _posd variants, reading tables and a terminal table. The branch id given to the constructor
 * is written into filter text for branchprice and the terminal-specific tables. The per-call
 * terminal number filters only posreceiptsettings and the two reading tables. DbVersion decides
 * whether collection details get mobile payments and whether sales heads get their discount, memo,
 * cutoff and senior detail children. Unknown names throw.
 */
using AutoSync.Entities;
using System;

namespace AutoSync.Factories
{
    public class TerminalTableNodeFactory : ITableNodeFactory
    {
        /// <summary>
        /// branchId stays fixed for the factory's lifetime and is built into filter text, while the
        /// terminal number arrives with each call.
        /// </summary>
        public TerminalTableNodeFactory(int branchId, decimal dbVersion)
        {
            this.BranchId = branchId;
            this.DbVersion = dbVersion;
        }

        public int BranchId { get; private set; }
        public decimal DbVersion { get; private set; }

        /// <summary>
        /// fromTerminalNumber is read only by the posreceiptsettings, posxyzread and
        /// posxyzread_posd cases, and every other case ignores it.
        /// </summary>
        public TableNode CreateTableNode(string tableName, int fromTerminalNumber)
        {
            switch (tableName)
            {
                case "collectionhead":
                    // Mirrors the branch collection tree: cheques limited by reference = 1, card
                    // payments, gift cheques keyed by a column pair, and gift cheque payments.
                    var collectiondetailChild = new TableNode("collectiondetail", "wid", "headid")
                        .AddChild(new TableNode("receivecheck", "wid", "referenceno", new[] { "reference = 1" }))
                        .AddChild(new TableNode("poscardpayment", "wid", "collectiondetailid"))
                        .AddChild(new TableNode("posgiftcheque"
                            , ""
                            , new[] { "chequeid", "collectiondetailid" }
                            , "collectiondetailid"))
                        .AddChild(new TableNode("posgiftchequepayment", "wid", "collectiondetailid"));
                    // The AddChild result is dropped, so attaching relies on its effect on
                    // collectiondetailChild. DbVersion 3.9 gives four children and 4.0 gives five.
                    if (DbVersion >= 4.0M)
                    {
                        collectiondetailChild.AddChild(new TableNode("posmobilepayments", "id", "detailid"));
                    }
                    return new TableNode("collectionhead", "wid", "")
                        .AddChild(new TableNode("collectionsales",
                            "",
                            new string[] { "headid", "saleswid" },
                            "headid"))
                        .AddChild(collectiondetailChild);

                case "collectionhead_posd":
                    // The _posd variant mirrors collectionhead with _posd tables but has no gift
                    // cheque or mobile payment nodes at any version.
                    return new TableNode("collectionhead_posd", "wid", "")
                        .AddChild(new TableNode("collectionsales_posd",
                            "",
                            new string[] { "headid", "saleswid" },
                            "headid"))
                        .AddChild(new TableNode("collectiondetail_posd", "wid", "headid")
                            .AddChild(new TableNode("receivecheck_posd", "wid", "referenceno", new[] { "reference = 1" }))
                            .AddChild(new TableNode("poscardpayment_posd", "wid", "collectiondetailid")));

                case "saleshead":
                    // Version 3.1 and above get the discount, memo, cutoff and senior detail
                    // tables, while below 3.1, for example 3.0, only head and detail are built.
                    if (DbVersion >= 3.1M)
                    {
                        return new TableNode("saleshead", "wid", "")
                            .AddChild(new TableNode("salesdetail", "wid", "headid")
                                .AddChild(new TableNode("salesdetaildiscounts", "id", "salesdetailwid"))
                                .AddChild(new TableNode("salesdetailmemo", "id", "salesdetailwid")))
                            .AddChild(new TableNode("salesheaddiscounts", "id", "salesheadwid"))
                            .AddChild(new TableNode("transactioncutoffs", "id", "salesheadwid"))
                            .AddChild(new TableNode("seniorpwd_details", "id", "salesheadwid"));
                    }
                    else
                    {
                        return new TableNode("saleshead", "wid", "")
                            .AddChild(new TableNode("salesdetail", "wid", "headid"));
                    }
                case "saleshead_posd":
                    if (DbVersion >= 3.1M)
                    {
                        return new TableNode("saleshead_posd", "wid", "")
                            .AddChild(new TableNode("salesdetail_posd", "wid", "headid"));
                    }
                    else
                    {
                        return new TableNode("saleshead_posd", "wid", "")
                            .AddChild(new TableNode("salesdetail_posd", "wid", "headid"));
                    }

                case "user":
                    return new TableNode("user", "wid", "")
                        .AddChild(new TableNode("userpermission", "", new string[] { "userid", "code" }, "userid"))
                        .AddChild(new TableNode("userbranch", "", new string[] { "userid", "branchid" }, "userid"));

                case "product":
                    // Unlike the branch factory, product ignores UserSettings. branchprice is
                    // filtered to this factory's branch, so BranchId 2 gives branchid = 2, and no
                    // option flags are passed.
                    return new TableNode("product", "wid", "")
                        .AddChild(new TableNode("branchprice",
                            "",
                            new string[] { "branchid", "productid" },
                            "productid",
                            new string[] { "branchid = " + BranchId }));

                case "counterhead":
                    return new TableNode("counterhead", "wid", "")
                        .AddChild(new TableNode("counterdetail", "wid", "headid"));

                case "damagehead":
                    return new TableNode("damagehead", "wid", "")
                        .AddChild(new TableNode("damagedetail", "wid", "headid"));

                case "memberratehead":
                    return new TableNode("memberratehead", "wid", "")
                        .AddChild(new TableNode("memberratedetail", "wid", "headid"));

                case "discounttype":
                    return new TableNode("discounttype", "wid", "")
                        .AddChild(new TableNode("discounthierarchy",
                            "discountid",
                            "discountid"));

                case "posreceiptsettings":
                    // Keyed by terminalno and filtered by both the branch and the per-call
                    // terminal number. For example, branch 2 and terminal 7 give the conditions
                    // branchid = 2 and terminalno = 7.
                    return new TableNode("posreceiptsettings", "terminalno", ""
                        , new string[] { "branchid = " + BranchId, "terminalno = " + fromTerminalNumber });

                case "posxyzread":
                    // Readings are identified by readcount, readtype, terminalno and branchid,
                    // flagged HasNoBranchInvariantId, and filtered to this branch and terminal.
                    return new TableNode("posxyzread", "id", new string[] { "readcount", "readtype", "terminalno", "branchid" }, "", new string[] { "branchid = " + BranchId, "terminalno = " + fromTerminalNumber }, TableNodeOptions.HasNoBranchInvariantId);

                case "posxyzread_posd":
                    return new TableNode("posxyzread_posd", "id", new string[] { "readcount", "readtype", "terminalno", "branchid" }, "", new string[] { "branchid = " + BranchId, "terminalno = " + fromTerminalNumber }, TableNodeOptions.HasNoBranchInvariantId);

                case "terminal":
                    // terminal is keyed by terminalno rather than wid and has no children or
                    // filters.
                    return new TableNode("terminal", "terminalno", "");

                case "branch":
                case "brand":
                case "category":
                case "department":
                case "customer":
                case "member":
                case "promoqty":
                case "supplier":
                case "memberpointtrans":
                case "poscashdenomination":
                case "pospromotion":
                case "priceadjust":
                case "productdiscount":
                case "approval_log":
                    // Flat tables become a single childless node named by tableName with the wid
                    // column.
                    return new TableNode(tableName, "wid", "");

                default:
                    // Any name without a case throws, and so does null, because a null switch
                    // value matches no case label.
                    throw new Exception("TableFactory: Table '" + tableName + "' not found");
            }
        }
    }
}

/*
 * Rebuilds one branch's stock figures from its documents. The static builder returns an ordered
 * SqlQueryBatch: it sets a session variable, recomputes productbranchinventory, replaces the
 * branch's productinventorylog with a snapshot of those figures, rebuilds
 * producttransactionsummary per day and product, and optionally queues the results in the sync
 * table. The worker runs that batch for the configured branch in one ExecuteTransaction call,
 * forwards its progress to ReportProgress, and stores the success flag in e.Result. The statements
 * depend on their order and on sharing one session, because all of them read @branchId and the
 * LOCK/UNLOCK statements bracket the ones that need them.
 */
using System.ComponentModel;
using AutoSync.Entities;
using AutoSync.Factories;
using AutoSync.Helpers;

namespace AutoSync.BackgroundWorkers
{
    public class RecomputeInventoryBackgroundWorker : BackgroundWorker
    {
        public RecomputeInventoryBackgroundWorker()
        {
            this.DoWork += RecomputeInventoryBackgroundWorker_DoWork;
            // Needed for the ReportProgress call forwarded from the batch.
            this.WorkerReportsProgress = true;
        }

        void RecomputeInventoryBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var q = new SqlQueryBatch();
            q.ConnectionString = WelrinexDbHelper.GenerateConnectionString(99999, 99999);
            // The worker always asks for sync-table rows, while other callers get the batch
            // without them through the default false.
            q.Add(GetRecomputeInventoryQueryBatch(UserSettings.Instance.BranchId, true));
            q.ExecuteComplete += (object sender1, SqlQueryBatchEventArgs e1) =>
            {
                // e.Result is set only here, from the batch's success flag.
                e.Result = e1.IsSuccess;
            };
            q.ProgressReported += (object sender1, SqlQueryProgressReportEventArgs e1) =>
            {
                this.ReportProgress(e1.Percentage);
            };
            q.ExecuteTransaction();
        }

        public static SqlQueryBatch GetRecomputeInventoryQueryBatch(int branchId, bool insertToSyncTable = false)
        {
            var queries = new SqlQueryBatch();

            // branchId is an int, so concatenating it yields a plain numeric literal for the
            // session variable.
            queries.Add(new SqlQuery("SET @branchId := " + branchId));

            // product branch inventory
            queries.Add(new SqlQuery(@"
            DELETE FROM
                `productbranchinventory`
            WHERE
                `branchid` = @branchId
            "));

            // inv = received − returned to supplier − sold (negative sale lines count as 0) +
            // sales add-back − delivered out (FROMbranchid) + received in (tobranchid, recvqty) +
            // adjustments − damage. COALESCE turns missing sums into 0. Example: 100 received, 5
            // returned, 30 sold, 2 added back, 10 delivered, 4 received, −3 adjusted and 1 damaged
            // gives 57. Only products with show = 1 and wid > 1 get a row, and only headers with
            // show = 1 and status = 1 count. The preceding DELETE clears the branch, so each
            // product gets one fresh row.
            queries.Add(new SqlQuery(@"
            INSERT INTO
                `productbranchinventory`
            (`branchid`, `productid`, `inv`, `date`)
		    SELECT * FROM (    
                SELECT @branchId, P.`wid` AS 'pwid',
			        COALESCE(PR.`qty`,0) 
			        - COALESCE(PRtn.`qty`,0)
			        - COALESCE(SRtn.`qty`,0) 
			        + COALESCE(SRtn.`rqty`,0) 
			        - COALESCE(SD.`qty`,0) 
			        + COALESCE(SR.`qty`,0) 
			        + COALESCE(ADJ.`qty`,0) 
			        - COALESCE(DMG.`qty`,0) AS 'inv', NOW()
		        FROM `product` AS P 
		        LEFT JOIN (
			        SELECT D.`productid`, SUM(D.`quantity` * D.`bigquantity`) AS 'qty'
			        FROM `purchasereceivehead` AS H, `purchasereceivedetail` AS D
			        WHERE D.`headid` = H.`wid` AND H.`show` = 1 
				        AND H.`status` = 1 AND H.`branchid` = @branchId
				        AND D.`productid` > 0
			        GROUP BY D.`productid`
		        ) AS PR ON P.`wid` = PR.`productid`
		        LEFT JOIN (
			        SELECT D.`productid`, SUM(D.`quantity` * D.`bigquantity`) AS 'qty'
			        FROM `purchasereturnhead` AS H, `purchasereturndetail` AS D
			        WHERE D.`headid` = H.`wid` AND H.`show` = 1 
				        AND H.`status` = 1 AND H.`branchid` = @branchId
				        AND D.`productid` > 0
			        GROUP BY D.`productid`
		        ) AS PRtn ON P.`wid` = PRtn.`productid`
		        LEFT JOIN (
			        SELECT D.`productid`, 
					        SUM(IF(D.`quantity` < 0,0,D.`quantity`) * D.`bigquantity`) AS 'qty',
					        SUM(D.`addbackqty` * D.`addbackbigqty`) AS 'rqty'
			        FROM `saleshead` AS H, `salesdetail` AS D
			        WHERE D.`headid` = H.`wid` AND H.`show` = 1 
				        AND H.`status` = 1 AND H.`branchid` = @branchId
				        AND D.`productid` > 0
			        GROUP BY D.`productid`
		        ) AS SRtn ON P.`wid` = SRtn.`productid`
		        LEFT JOIN (
			        SELECT D.`productid`, SUM(D.`quantity` * D.`bigquantity`) AS 'qty'
			        FROM `stockdeliveryhead` AS H, `stockdeliverydetail` AS D
			        WHERE D.`headid` = H.`wid` AND H.`show` = 1 
				        AND H.`status` = 1 AND H.`FROMbranchid` = @branchId
				        AND D.`productid` > 0
			        GROUP BY D.`productid`
		        ) AS SD ON P.`wid` = SD.`productid`
		        LEFT JOIN (
			        SELECT D.`productid`, SUM(`recvqty`) AS 'qty'
			        FROM `stockdeliveryhead` AS H, `stockdeliverydetail` AS D
			        WHERE D.`headid` = H.`wid` AND H.`show` = 1 
				        AND H.`status` = 1 AND H.`tobranchid` = @branchId
				        AND D.`productid` > 0
			        GROUP BY D.`productid`
		        ) AS SR ON P.`wid` = SR.`productid`
		        LEFT JOIN (
			        SELECT `productid`, SUM(`changedquantity`) AS 'qty'
			        FROM `productinventoryadjust`
			        WHERE `status` = 1 AND `branchid` = @branchId
				        AND `productid` > 0 
			        GROUP BY `productid`
		        ) AS ADJ ON P.`wid` = ADJ.`productid`
		        LEFT JOIN (
			        SELECT D.`productid`, SUM(D.`quantity` * D.`bigquantity`) AS 'qty'
			        FROM `damagehead` AS H, `damagedetail` AS D
			        WHERE D.`headid` = H.`wid` AND H.`show` = 1 
				        AND H.`status` = 1 AND H.`branchid` = @branchId
				        AND D.`productid` > 0
			        GROUP BY D.`productid`
		        ) AS DMG ON P.`wid` = DMG.`productid`
		        WHERE P.`show` = 1 AND P.`wid` > 1
                GROUP BY P.`wid`
            ) P"));

            // batch inventory sync
            queries.Add(new SqlQuery(@"
            LOCK TABLES
                `productinventorylog` WRITE,
                `productbranchinventory` READ"));

            // Takes a snapshot of one row per product, with the new inventory as both qty and
            // newinv, type 0 and reference 0.
            queries.Add(new SqlQuery(@"
            INSERT INTO
                `productinventorylog`
	        (`productid`,`branchid`,`date`,`qty`,`newinv`,`type`,`referencewid`)
	        SELECT
                `productid`, `branchid`, NOW(), `inv`, `inv`, 0, 0
            FROM
                `productbranchinventory`
            WHERE
                `branchid` = @branchId"));

            // Removes every log row for the branch, including the rows just inserted, so after the
            // next insert the log holds one snapshot row per product.
            queries.Add(new SqlQuery(@"
            DELETE FROM
                `productinventorylog`
            WHERE
                `branchid` = @branchId"));

            // The same lock set covers the re-insert, which repeats the snapshot query.
            queries.Add(new SqlQuery(@"
            LOCK TABLES
                `productinventorylog` WRITE,
                `productbranchinventory` READ"));

            queries.Add(new SqlQuery(@"
            INSERT INTO
                `productinventorylog`
	        (`productid`,`branchid`,`date`,`qty`,`newinv`,`type`,`referencewid`)
	        SELECT
                `productid`, `branchid`, NOW(), `inv`, `inv`, 0, 0
	        FROM
                `productbranchinventory`
            WHERE
                `branchid` = @branchId"));

            // Releases the log lock before the summary section takes its own, wider lock set.
            queries.Add(new SqlQuery(@"UNLOCK TABLES"));

            // product transaction summary
            queries.Add(new SqlQuery(@"
            LOCK TABLES
                `producttransactionsummary` WRITE, 
	            `purchasereceivehead` AS H READ,
                `purchasereceivedetail` AS D READ,
	            `purchasereturnhead` AS H1 READ,
                `purchasereturndetail` AS D1 READ,
	            `saleshead` AS H2 READ,
                `salesdetail` AS D2 READ,
	            `productinventoryadjust` READ,
	            `productinventoryadjust` AS I2 READ,
	            `saleshead` AS H3 READ,
                `salesdetail` AS D3 READ,
	            `saleshead` AS H4 READ,
                `salesdetail` AS D4 READ,
	            `damagehead` AS H5 READ,
                `damagedetail` AS D5 READ,
	            `stockdeliveryhead` AS H6 READ,
                `stockdeliverydetail` AS D6 READ,
	            `stockdeliveryhead` AS H7 READ,
                `stockdeliverydetail` AS D7 READ,
                `productinventorylog` WRITE"));

            // The lock just before lists each source table under every alias the insert below
            // uses, because while MySQL tables are locked a statement may only touch tables locked
            // under the same names or aliases. That is why productinventoryadjust is locked both
            // plain and as I2. This DELETE clears the branch's summary rows so the insert starts
            // from nothing.
            queries.Add(new SqlQuery(@"
            DELETE FROM
                `producttransactionsummary`
            WHERE
                `branchid` = @branchId"));

            // Each union part tags a quantity with a type code and its document's day, and the
            // outer query sums per branch, day and product, casting the day to a midnight
            // datetime. Positive sale lines count as sales (3). Negative ones count as sales
            // returns (4, sign flipped) and under damage (11) as the returned amount less the
            // add-back. With bigquantity and addbackbigqty 1, quantity −4 and add-back 1 give 4
            // and 3. Adjustments split by sign, with the decrease made positive: +5 and −3 on one
            // day give adjust_inc 5 and adjust_dec 3.
            queries.Add(new SqlQuery(@"
            INSERT INTO `producttransactionsummary`
                (`branchid`, `date`, `productid`, `purchasereceive`, `purchasereturn`, `sales`, `salesreturn`, `stockdelivery`, `stockreceive`, `adjust_inc`, `adjust_dec`, `damage`)
            SELECT `branchid`, cast(concat(`date`, ' 00:00:00') AS datetime), `productid`, 
	            SUM(IF(`type`=1, qty, 0)) AS 'purchasereceive', 
	            SUM(IF(`type`=2, qty, 0)) AS 'purchasereturn', 
	            SUM(IF(`type`=3, qty, 0)) AS 'sales', 
	            SUM(IF(`type`=4, qty, 0)) AS 'salesreturn', 
	            SUM(IF(`type`=5, qty, 0)) AS 'stockdelivery', 
	            SUM(IF(`type`=6, qty, 0)) AS 'stockreceive', 
	            SUM(IF(`type`=9 AND qty > 0, qty, 0)) AS 'adjust_inc', 
	            SUM(IF(`type`=9 AND qty < 0, qty, 0))*-1 AS 'adjust_dec', 
	            SUM(IF(`type`=11, qty, 0)) AS 'damage'
            FROM (
	            SELECT 1 AS 'type', H.branchid, date(H.`receivedate`) AS 'date', D.productid, 
		            (D.quantity * D.bigquantity) AS 'qty'
	            FROM purchasereceivehead AS H, purchasereceivedetail AS D
	            WHERE H.wid = D.headid AND H.`show`=1 AND H.`status`=1 AND H.`branchid` = @branchId
	            UNION ALL
	            SELECT 2 AS 'type', H1.branchid, date(H1.`orderdate`) AS 'date', D1.productid, 
		            (D1.quantity * D1.bigquantity) AS 'qty'
	            FROM purchasereturnhead AS H1, purchasereturndetail AS D1
	            WHERE H1.wid = D1.headid AND H1.`show`=1 AND H1.`status`=1 AND H1.`branchid` = @branchId
	            UNION ALL
	            SELECT 3 AS 'type', H2.branchid, date(H2.`date`) AS 'date', D2.productid, 
		            (D2.quantity * D2.bigquantity) AS 'qty'
	            FROM saleshead AS H2, salesdetail AS D2
	            WHERE H2.wid = D2.headid AND H2.`show`=1 AND H2.`status`=1 AND H2.`branchid` = @branchId
	                AND D2.quantity > 0
                UNION ALL
	            SELECT 4 AS 'type', H3.branchid, date(H3.`date`) AS 'date', D3.productid, 
		            (-1*D3.quantity*D3.bigquantity) AS 'qty'
	            FROM saleshead AS H3, salesdetail AS D3
	            WHERE H3.wid = D3.headid AND H3.`show`=1 AND H3.`status`=1 AND H3.`branchid` = @branchId
		            AND D3.quantity < 0
	            UNION ALL
	            SELECT 11 AS 'type', H4.branchid, date(H4.`date`) AS 'date', D4.productid, 
		            (-1*D4.quantity*D4.bigquantity) - (D4.addbackqty * D4.addbackbigqty) AS 'qty'
	            FROM saleshead AS H4, salesdetail AS D4
	            WHERE H4.wid = D4.headid AND H4.`show`=1 AND H4.`status`=1 AND H4.`branchid` = @branchId
		            AND D4.quantity < 0
	            UNION ALL
	            SELECT 9 AS 'type', branchid, date(`datecreated`) AS 'date', productid, 
		            (changedquantity) AS 'qty'
	            FROM productinventoryadjust
	            WHERE `status`=1  AND `branchid` = @branchId AND `changedquantity` > 0
	            UNION ALL
	            SELECT 9 AS 'type', branchid, date(`datecreated`) AS 'date', productid, 
		            (changedquantity) AS 'qty'
	            FROM productinventoryadjust AS I2
	            WHERE `status`=1  AND `branchid` = @branchId AND `changedquantity` < 0
	            UNION ALL
	            SELECT 11 AS 'type', H5.branchid, date(H5.`date`) AS 'date', D5.productid, 
		            (D5.quantity*D5.bigquantity) AS 'qty'
	            FROM damagehead AS H5, damagedetail AS D5
	            WHERE H5.wid = D5.headid AND H5.`show`=1 AND H5.`status`=1 AND H5.`branchid` = @branchId
	            UNION ALL
	            SELECT 5 AS 'type', H6.FROMbranchid, date(H6.`deliverydate`) AS 'date', D6.productid, 
		            (D6.quantity*D6.bigquantity) AS 'qty'
	            FROM stockdeliveryhead AS H6, stockdeliverydetail AS D6
	            WHERE H6.wid = D6.headid AND H6.`show`=1 AND H6.`status`=1 AND H6.`FROMbranchid` = @branchId
	            UNION ALL
	            SELECT 6 AS 'type', H7.tobranchid, date(H7.`deliverydate`) AS 'date', D7.productid, 
		            (D7.recvqty) AS 'qty'
	            FROM stockdeliveryhead AS H7, stockdeliverydetail AS D7
	            WHERE H7.wid = D7.headid AND H7.`show`=1 AND H7.`status`=1 AND H7.`tobranchid` = @branchId
            ) A
            GROUP BY
                branchid, `date`, productid"));

            // Ends the summary lock so that later statements can touch other tables, such as sync.
            queries.Add(new SqlQuery(@"UNLOCK TABLES"));

            // The condition checks the configured branch, not the branchId argument. Existing sync
            // rows for both tables with branch id 10 are cleared first, so repeated runs do not
            // pile up duplicate entries.
            if (insertToSyncTable && UserSettings.Instance.BranchId != 10)
            {
                queries.Add(new SqlQuery(@"
                DELETE FROM
                    `sync`
                WHERE
                    `tablename` IN ('productbranchinventory', 'producttransactionsummary')
                        AND `branchid` = 10"));

                // Queues every inventory row of the branch by product id, tagged with branch id
                // 10.
                queries.Add(new SqlQuery(@"
                INSERT INTO
                    `sync`
                (`tablename`, `wid`, `branchid`)
                SELECT
                    'productbranchinventory', productid, 10
                FROM
                    `productbranchinventory`
                WHERE
                    `branchid` = @branchId"));

                // Summary rows are queued by their id column rather than by product id.
                queries.Add(new SqlQuery(@"
                INSERT INTO
                    `sync`
                (`tablename`, `wid`, `branchid`)
                SELECT
                    'producttransactionsummary', id, 10
                FROM
                    `producttransactionsummary`
                WHERE
                    `branchid` = @branchId"));
            }

            return queries;
        }
    }
}

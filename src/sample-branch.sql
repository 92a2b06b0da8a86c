-- Rows the program reads at start (config, the local branch row and its peer), for a try or a
-- test. Load after schema.sql, naming the local branch:
-- (echo "SET @branchid := 10;"; cat src/sample-branch.sql) | mysql -h127.0.0.1 -uautosync -pautosync <db>
INSERT INTO `config` (`particular`, `value`) VALUES ('version', '4.01'), ('branchid', @branchid), ('terminalno', '1');
INSERT INTO `branch` (`wid`, `name`, `show`, `isremote`, `sqlserver`, `sqlport`, `sqldatabase`, `sqlusername`, `sqlpassword`)
VALUES (10, 'Head Office', 1, 0, '127.0.0.1', '3306', 'autosync10', 'autosync', 'autosync'),
       (11, 'Branch 11', 1, 0, '127.0.0.1', '3306', 'autosync11', 'autosync', 'autosync');
INSERT INTO `terminal` (`wid`, `terminalno`, `branchid`, `sqlserver`, `sqlport`, `sqldatabase`, `sqlusername`, `sqlpassword`)
VALUES (1, 1, @branchid, '127.0.0.1', '3306', 'autosyncpos1', 'autosync', 'autosync');
INSERT INTO `user` (`wid`, `username`, `password`) VALUES (1, 'admin', 'admin');

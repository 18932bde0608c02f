-- Sample default instance of the SQL Server stand-in: "-- database NAME" starts each database's script.
-- Logins: sa / Sample#2008, webuser / web. Every database has sysfiles, sysusers and sysprocedures.
-- database master
CREATE TABLE sysdatabases(name TEXT, dbid INTEGER, owner TEXT, crdate DATETIME, status TEXT, filename TEXT);
INSERT INTO sysdatabases VALUES('master', 1, 'sa', '2008-07-09 16:20:00', 'Status=ONLINE, Updateability=READ_WRITE, Recovery=SIMPLE', 'C:\Program Files\Microsoft SQL Server\MSSQL\data\master.mdf'),
	('tempdb', 2, 'sa', '2026-12-01 08:00:00', 'Status=ONLINE, Updateability=READ_WRITE, Recovery=SIMPLE', 'C:\Program Files\Microsoft SQL Server\MSSQL\data\tempdb.mdf'),
	('model', 3, 'sa', '2008-07-09 16:20:00', 'Status=ONLINE, Updateability=READ_WRITE, Recovery=FULL', 'C:\Program Files\Microsoft SQL Server\MSSQL\data\model.mdf'),
	('msdb', 4, 'sa', '2008-07-09 16:20:00', 'Status=ONLINE, Updateability=READ_WRITE, Recovery=SIMPLE', 'C:\Program Files\Microsoft SQL Server\MSSQL\data\msdbdata.mdf'),
	('Sales', 5, 'sa', '2009-03-02 10:15:00', 'Status=ONLINE, Updateability=READ_WRITE, Recovery=FULL', 'C:\Program Files\Microsoft SQL Server\MSSQL\data\Sales.mdf'),
	('distribution', 6, 'sa', '2009-03-02 10:40:00', 'Status=ONLINE, Updateability=READ_WRITE, Recovery=SIMPLE', 'C:\Program Files\Microsoft SQL Server\MSSQL\data\distribution.mdf');
CREATE TABLE syslogins(name TEXT, password TEXT, dbname TEXT, language TEXT, sid TEXT, createdate DATETIME);
INSERT INTO syslogins VALUES('sa', 'Sample#2008', 'master', 'us_english', '01', '2008-07-09 16:20:00'),
	('webuser', 'web', 'Sales', 'us_english', '9A3E5C0B7D4F41A8B2C6E1F0D3A5B7C9', '2009-03-02 10:20:00');
CREATE TABLE sysprocesses(spid INTEGER, kpid INTEGER, blocked INTEGER, waittype INTEGER, waittime INTEGER, lastwaittype TEXT,
	waitresource TEXT, dbid INTEGER, uid INTEGER, cpu INTEGER, physical_io INTEGER, memusage INTEGER, login_time DATETIME,
	last_batch DATETIME, ecid INTEGER, open_tran INTEGER, status TEXT, hostname TEXT, program_name TEXT, cmd TEXT,
	net_address TEXT, net_library TEXT, loginame TEXT, dbname TEXT);
INSERT INTO sysprocesses VALUES(1, 0, 0, 0, 0, 'LAZYWRITER_SLEEP', '', 1, 1, 10, 0, 0, '2026-12-01 08:00:00', '2026-12-01 08:00:00', 0, 0, 'background', '', '', 'LAZY WRITER', '', '', 'sa', 'master'),
	(12, 1840, 0, 0, 0, 'WRITELOG', '', 5, 1, 420, 35, 12, '2026-12-01 09:12:00', '2026-12-01 09:40:11', 0, 1, 'sleeping', 'CLIENT1', 'Sales Entry', 'AWAITING COMMAND', '000C29A1B2C3', 'TCP/IP', 'webuser', 'Sales'),
	(14, 1902, 12, 3, 52000, 'LCK_M_X', 'KEY: 5:72057594038321152 (8194443284a0)', 5, 1, 15, 2, 4, '2026-12-01 09:30:00', '2026-12-01 09:41:02', 0, 1, 'sleeping', 'CLIENT2', 'Sales Entry', 'UPDATE', '000C29D4E5F6', 'TCP/IP', 'webuser', 'Sales');
CREATE TABLE sysfiles(name TEXT, fileid INTEGER, filename TEXT, filegroup TEXT, size TEXT, maxsize TEXT, growth TEXT, usage TEXT);
INSERT INTO sysfiles VALUES('master', 1, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\master.mdf', 'PRIMARY', '12288 KB', 'Unlimited', '10%', 'data only'),
	('mastlog', 2, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\mastlog.ldf', NULL, '1024 KB', 'Unlimited', '10%', 'log only');
CREATE TABLE sysusers(uid INTEGER, name TEXT, login TEXT);
INSERT INTO sysusers VALUES(1, 'dbo', 'sa');
CREATE TABLE sysprocedures(name TEXT, text TEXT, crdate DATETIME);
-- database tempdb
CREATE TABLE sysfiles(name TEXT, fileid INTEGER, filename TEXT, filegroup TEXT, size TEXT, maxsize TEXT, growth TEXT, usage TEXT);
INSERT INTO sysfiles VALUES('tempdev', 1, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\tempdb.mdf', 'PRIMARY', '8192 KB', 'Unlimited', '10%', 'data only'),
	('templog', 2, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\templog.ldf', NULL, '512 KB', 'Unlimited', '10%', 'log only');
CREATE TABLE sysusers(uid INTEGER, name TEXT, login TEXT);
CREATE TABLE sysprocedures(name TEXT, text TEXT, crdate DATETIME);
-- database model
CREATE TABLE sysfiles(name TEXT, fileid INTEGER, filename TEXT, filegroup TEXT, size TEXT, maxsize TEXT, growth TEXT, usage TEXT);
INSERT INTO sysfiles VALUES('modeldev', 1, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\model.mdf', 'PRIMARY', '1280 KB', 'Unlimited', '10%', 'data only'),
	('modellog', 2, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\modellog.ldf', NULL, '768 KB', 'Unlimited', '10%', 'log only');
CREATE TABLE sysusers(uid INTEGER, name TEXT, login TEXT);
CREATE TABLE sysprocedures(name TEXT, text TEXT, crdate DATETIME);
-- database msdb
CREATE TABLE sysfiles(name TEXT, fileid INTEGER, filename TEXT, filegroup TEXT, size TEXT, maxsize TEXT, growth TEXT, usage TEXT);
INSERT INTO sysfiles VALUES('MSDBData', 1, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\msdbdata.mdf', 'PRIMARY', '14336 KB', 'Unlimited', '10%', 'data only'),
	('MSDBLog', 2, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\msdblog.ldf', NULL, '2304 KB', 'Unlimited', '10%', 'log only');
CREATE TABLE sysusers(uid INTEGER, name TEXT, login TEXT);
INSERT INTO sysusers VALUES(1, 'dbo', 'sa');
CREATE TABLE sysprocedures(name TEXT, text TEXT, crdate DATETIME);
CREATE TABLE sysjobs(job_id TEXT, name TEXT, enabled INTEGER, description TEXT, category TEXT, owner TEXT, date_created DATETIME,
	date_modified DATETIME, last_run_date INTEGER, last_run_time INTEGER, last_run_outcome INTEGER, current_execution_status INTEGER);
INSERT INTO sysjobs VALUES('6F9619FF-8B86-D011-B42D-00C04FC964FF', 'Nightly Sales backup', 1, 'Full backup of Sales to disk.', 'Database Maintenance', 'sa', '2009-03-02 11:00:00', '2009-03-02 11:00:00', 20261217, 23000, 1, 4),
	('7A1B2C3D-4E5F-4071-8293-A4B5C6D7E8F9', 'Purge old orders', 0, 'Deletes orders older than five years.', '[Uncategorized (Local)]', 'sa', '2010-01-15 09:00:00', '2010-01-15 09:00:00', 20261201, 10000, 0, 4),
	('0B1C2D3E-4F50-4617-A8B9-CADBECFD0E1F', 'HQSRV-Sales-SalesPub-SAMPLESRV-1', 1, 'Distribution agent of the pull subscription to SalesPub.', 'REPL-Distribution', 'sa', '2009-03-02 10:45:00', '2009-03-02 10:45:00', 20261217, 120000, 1, 4),
	('1C2D3E4F-5061-4728-B9CA-DBECFD0E1F20', 'Replication agents checkup', 1, 'Detects replication agents that are not logging history actively.', 'REPL-Checkup', 'sa', '2009-03-02 10:40:00', '2009-03-02 10:40:00', 20261217, 121000, 1, 4);
CREATE TABLE sysagentprofiles(profile_id INTEGER, profile_name TEXT, agent_type INTEGER, description TEXT, def_profile INTEGER);
INSERT INTO sysagentprofiles VALUES(1, 'Default agent profile', 3, '', 1), (2, 'Verbose history agent profile.', 3, 'Agent profile for detailed history logging.', 0),
	(3, 'Windows Synchronization Manager profile', 3, 'Profile used by the Windows Synchronization Manager.', 0), (4, 'Default agent profile', 1, '', 1);
CREATE TABLE sysjobhistory(instance_id INTEGER PRIMARY KEY, job_id TEXT, step_id INTEGER, step_name TEXT, message TEXT, run_status INTEGER,
	run_date INTEGER, run_time INTEGER, run_duration INTEGER);
INSERT INTO sysjobhistory(job_id, step_id, step_name, message, run_status, run_date, run_time, run_duration) VALUES
	('6F9619FF-8B86-D011-B42D-00C04FC964FF', 0, '(Job outcome)', 'The job succeeded. The Job was invoked by Schedule 1 (Nightly). The last step to run was step 1 (Backup).', 1, 20261216, 23000, 142),
	('6F9619FF-8B86-D011-B42D-00C04FC964FF', 0, '(Job outcome)', 'The job succeeded. The Job was invoked by Schedule 1 (Nightly). The last step to run was step 1 (Backup).', 1, 20261217, 23000, 138),
	('7A1B2C3D-4E5F-4071-8293-A4B5C6D7E8F9', 0, '(Job outcome)', 'The job failed. The Job was invoked by User sa. The last step to run was step 1 (Delete).', 0, 20261201, 10000, 3),
	('0B1C2D3E-4F50-4617-A8B9-CADBECFD0E1F', 0, '(Job outcome)', 'The job succeeded. The Job was invoked by Schedule 3 (Replication agent schedule.).', 1, 20261217, 120000, 31),
	('1C2D3E4F-5061-4728-B9CA-DBECFD0E1F20', 0, '(Job outcome)', 'The job succeeded. The Job was invoked by Schedule 2 (Replication agent schedule.).', 1, 20261217, 121000, 1);
-- database Sales
CREATE TABLE sysfiles(name TEXT, fileid INTEGER, filename TEXT, filegroup TEXT, size TEXT, maxsize TEXT, growth TEXT, usage TEXT);
INSERT INTO sysfiles VALUES('Sales_Data', 1, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\Sales.mdf', 'PRIMARY', '3072 KB', 'Unlimited', '10%', 'data only'),
	('Sales_Log', 2, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\Sales_log.ldf', NULL, '1024 KB', '2097152 KB', '10%', 'log only');
CREATE TABLE sysusers(uid INTEGER, name TEXT, login TEXT);
INSERT INTO sysusers VALUES(1, 'dbo', 'sa'), (5, 'web', 'webuser');
CREATE TABLE Customers(CustomerID int PRIMARY KEY, CompanyName nvarchar(40), City nvarchar(15));
INSERT INTO Customers VALUES(1, 'Alfreds Futterkiste', 'Berlin'), (2, 'Around the Horn', 'London'), (3, 'Bottom-Dollar Markets', 'Tsawassen');
CREATE TABLE Orders(OrderID int PRIMARY KEY, CustomerID int, OrderDate datetime, Freight money);
INSERT INTO Orders VALUES(10248, 1, '2026-11-04 00:00:00', 32.38), (10249, 2, '2026-11-05 00:00:00', 11.61), (10250, 2, '2026-11-08 00:00:00', 65.83);
CREATE VIEW "London Customers" AS SELECT CustomerID, CompanyName FROM Customers WHERE City = 'London';
CREATE TABLE sysprocedures(name TEXT, text TEXT, crdate DATETIME);
INSERT INTO sysprocedures VALUES('CustOrderCount', 'CREATE PROCEDURE CustOrderCount @CustomerID int AS
SELECT COUNT(*) FROM Orders WHERE CustomerID = @CustomerID', '2009-03-02 10:30:00');
CREATE TABLE syssubscriptions(publisher TEXT, publisher_db TEXT, publication TEXT, independent_agent INTEGER, subscription_type INTEGER,
	distribution_agent TEXT, description TEXT, name TEXT, last_sync_summary TEXT);
INSERT INTO syssubscriptions VALUES('HQSRV', 'Sales', 'SalesPub', 1, 1, 'HQSRV-Sales-SalesPub-SAMPLESRV-1', 'Transactional publication of Sales from HQSRV.',
	'HQSRV:Sales:SalesPub', 'No replicated transactions are available.');
-- database distribution
CREATE TABLE sysfiles(name TEXT, fileid INTEGER, filename TEXT, filegroup TEXT, size TEXT, maxsize TEXT, growth TEXT, usage TEXT);
INSERT INTO sysfiles VALUES('distribution', 1, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\distribution.mdf', 'PRIMARY', '3072 KB', 'Unlimited', '10%', 'data only'),
	('distribution_log', 2, 'C:\Program Files\Microsoft SQL Server\MSSQL\data\distribution.ldf', NULL, '1024 KB', 'Unlimited', '10%', 'log only');
CREATE TABLE sysusers(uid INTEGER, name TEXT, login TEXT);
INSERT INTO sysusers VALUES(1, 'dbo', 'sa');
CREATE TABLE sysprocedures(name TEXT, text TEXT, crdate DATETIME);
CREATE TABLE MSagents(agent_id INTEGER, category TEXT, name TEXT, publisher TEXT, publisher_db TEXT, publication TEXT, subscriber TEXT,
	status INTEGER, comments TEXT, time DATETIME, start_time DATETIME, duration INTEGER, delivery_rate REAL, delivered_transactions INTEGER,
	delivered_commands INTEGER, profile_id INTEGER);
INSERT INTO MSagents VALUES(1, 'distribution', 'HQSRV-Sales-SalesPub-SAMPLESRV-1', 'HQSRV', 'Sales', 'SalesPub', 'SAMPLESRV', 2,
	'No replicated transactions are available.', '2026-12-17 12:00:31', '2026-12-17 12:00:00', 31, 12.5, 4, 18, 1),
	(2, 'snapshot', 'HQSRV-Sales-SalesPub-1', 'HQSRV', 'Sales', 'SalesPub', NULL, 2, 'A snapshot of 2 article(s) was generated.',
	'2026-12-16 02:00:14', '2026-12-16 02:00:00', 14, 0, 0, 2, 4);
CREATE TABLE MSagent_history(agent_id INTEGER, start_time DATETIME, time DATETIME, comments TEXT);
INSERT INTO MSagent_history VALUES(1, '2026-12-17 12:00:00', '2026-12-17 12:00:02', 'Initializing'),
	(1, '2026-12-17 12:00:00', '2026-12-17 12:00:31', 'No replicated transactions are available.'),
	(1, '2026-12-16 12:00:00', '2026-12-16 12:00:05', '4 transaction(s) with 18 command(s) were delivered.'),
	(2, '2026-12-16 02:00:00', '2026-12-16 02:00:14', 'A snapshot of 2 article(s) was generated.');

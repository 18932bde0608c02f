-- Sample instance BKUPEXEC of the SQL Server stand-in: the Backup Exec database BEDB of the sample server SAMPLESRV.
-- Logins: sa / Sample#2008, and besvc / Be#Service1 that the bemcmd stand-in (stubs/BackupExec) works with.
-- Times are UTC. Job ids of the run-now jobs that bemcmd adds are new GUIDs; the schedule id of a job that is not
-- scheduled is all zeros.
-- database master
CREATE TABLE sysdatabases(name TEXT, dbid INTEGER, owner TEXT, crdate DATETIME, status TEXT, filename TEXT);
INSERT INTO sysdatabases VALUES('master', 1, 'sa', '2008-07-09 16:20:00', 'Status=ONLINE, Updateability=READ_WRITE, Recovery=SIMPLE', 'C:\Program Files\Microsoft SQL Server\MSSQL$BKUPEXEC\Data\master.mdf'),
	('BEDB', 5, 'sa', '2008-07-09 16:40:00', 'Status=ONLINE, Updateability=READ_WRITE, Recovery=SIMPLE', 'C:\Program Files\VERITAS\Backup Exec\NT\Data\bedb_dat.mdf');
CREATE TABLE syslogins(name TEXT, password TEXT, dbname TEXT, language TEXT, sid TEXT, createdate DATETIME);
INSERT INTO syslogins VALUES('sa', 'Sample#2008', 'master', 'us_english', '01', '2008-07-09 16:20:00'),
	('besvc', 'Be#Service1', 'BEDB', 'us_english', '4B2E7C1D9A0F43E6B8D5C3A1F7E9D2B4', '2008-07-09 16:40:00');
CREATE TABLE sysprocesses(spid INTEGER, kpid INTEGER, blocked INTEGER, waittype INTEGER, waittime INTEGER, lastwaittype TEXT,
	waitresource TEXT, dbid INTEGER, uid INTEGER, cpu INTEGER, physical_io INTEGER, memusage INTEGER, login_time DATETIME,
	last_batch DATETIME, ecid INTEGER, open_tran INTEGER, status TEXT, hostname TEXT, program_name TEXT, cmd TEXT,
	net_address TEXT, net_library TEXT, loginame TEXT, dbname TEXT);
CREATE TABLE sysfiles(name TEXT, fileid INTEGER, filename TEXT, filegroup TEXT, size TEXT, maxsize TEXT, growth TEXT, usage TEXT);
CREATE TABLE sysusers(uid INTEGER, name TEXT, login TEXT);
INSERT INTO sysusers VALUES(1, 'dbo', 'sa');
CREATE TABLE sysprocedures(name TEXT, text TEXT, crdate DATETIME);
-- database BEDB
CREATE TABLE sysfiles(name TEXT, fileid INTEGER, filename TEXT, filegroup TEXT, size TEXT, maxsize TEXT, growth TEXT, usage TEXT);
INSERT INTO sysfiles VALUES('BEDB_DAT', 1, 'C:\Program Files\VERITAS\Backup Exec\NT\Data\bedb_dat.mdf', 'PRIMARY', '20480 KB', 'Unlimited', '10%', 'data only'),
	('BEDB_LOG', 2, 'C:\Program Files\VERITAS\Backup Exec\NT\Data\bedb_log.ldf', NULL, '2048 KB', 'Unlimited', '10%', 'log only');
CREATE TABLE sysusers(uid INTEGER, name TEXT, login TEXT);
INSERT INTO sysusers VALUES(1, 'dbo', 'sa'), (5, 'besvc', 'besvc');
CREATE TABLE sysprocedures(name TEXT, text TEXT, crdate DATETIME);
CREATE TABLE Version(Version TEXT, Build TEXT);
INSERT INTO Version VALUES('10.1', '5629');
CREATE TABLE Service(ServiceName TEXT, State TEXT);
INSERT INTO Service VALUES('Backup Exec Agent Browser', 'Running'), ('Backup Exec Job Engine', 'Running'), ('Backup Exec Server', 'Running'),
	('Backup Exec Device & Media Service', 'Running'), ('Backup Exec Remote Agent for Windows Servers', 'Running');
CREATE TABLE MediaLabel(MediaLabelKey INTEGER, MediaLabelPrefix TEXT);
INSERT INTO MediaLabel VALUES(1, 'LTO'), (2, 'DLT'), (3, 'B2D');
CREATE TABLE Device(DeviceID INTEGER, DeviceGuid TEXT, DeviceName TEXT, DeviceDescription TEXT, DevicePrimaryInquiry TEXT, CreationDateTime DATETIME,
	DeviceType INTEGER, DeviceParentID INTEGER, MediaType INTEGER, DeviceState INTEGER, MediaID INTEGER);
INSERT INTO Device VALUES(1, 'D1B2D000-0000-4000-8000-000000000001', 'Backup-to-Disk Folder 1', 'Disk backups', 'VERITAS B2D', '2008-07-10 09:00:00', 5, 0, 3, 3, 0),
	(2, 'D0000002-0000-4000-8000-000000000002', 'Tape drive 0001', 'HP Ultrium 2-SCSI', 'HP Ultrium 2-SCSI S63D', '2008-07-10 09:05:00', 1, 0, 1, 3, 3),
	(3, 'D0000003-0000-4000-8000-000000000003', 'Robotic library 0001', 'HP MSL5000', 'HP MSL5000 Series 0520', '2008-07-10 09:10:00', 2, 0, 0, 3, 0),
	(4, 'D0000004-0000-4000-8000-000000000004', 'Tape drive 0002', 'Quantum DLT8000', 'QUANTUM DLT8000 0232', '2008-07-10 09:10:00', 1, 3, 2, 3, 0);
CREATE TABLE Drive(DriveID INTEGER, TotalInUseHours INTEGER, TotalSeekErrors INTEGER, TotalWriteBytes INTEGER, TotalWriteSoftErrors INTEGER,
	TotalWriteHardErrors INTEGER, TotalReadBytes INTEGER, TotalReadSoftErrors INTEGER, TotalReadHardErrors INTEGER, CleaningDateTime DATETIME,
	CleaningSeekErrors INTEGER, CleaningWriteBytes INTEGER, CleaningWriteSoftErrors INTEGER, CleaningWriteHardErrors INTEGER,
	CleaningReadBytes INTEGER, CleaningReadSoftErrors INTEGER, CleaningReadHardErrors INTEGER);
INSERT INTO Drive VALUES(2, 1420, 7, 912345678, 12, 1, 45678901, 3, 0, '2026-11-02 07:00:00', 2, 812345678, 10, 1, 40000000, 1, 0),
	(4, 860, 4, 512345678, 5, 0, 12345678, 2, 1, '2026-10-15 07:00:00', 1, 412345678, 3, 0, 10000000, 1, 0);
CREATE TABLE Changer(ChangerID INTEGER, DriveCount INTEGER, SlotCount INTEGER, ChangerType INTEGER, DoorLocked INTEGER);
INSERT INTO Changer VALUES(3, 1, 4, 1, 1);
CREATE TABLE Partition(ChangerID INTEGER, SlotNumber INTEGER, SlotCount INTEGER);
INSERT INTO Partition VALUES(3, 0, 2), (3, 2, 2);
CREATE TABLE BackupToDiskFolder(BackupToDiskId INTEGER, FolderPath TEXT);
INSERT INTO BackupToDiskFolder VALUES(1, 'D:\BackupToDisk\Folder1');
CREATE TABLE BackupToDisk(BackupToDiskId INTEGER, MaxFileMegabytes INTEGER, MaxBackupSets INTEGER);
INSERT INTO BackupToDisk VALUES(1, 1024, 100);
CREATE TABLE MediaSet(MediaSetID INTEGER, MediaSetGuid TEXT, MediaSetName TEXT);
INSERT INTO MediaSet VALUES(1, '5E7A0001-0000-4000-8000-000000000001', 'Keep Data Infinitely - Do Not Allow Overwrite'), (2, '5E7A0002-0000-4000-8000-000000000002', 'Weekly Tapes');
CREATE TABLE Media(MediaID INTEGER, MediaGuid TEXT, MediaLabel TEXT, MediaDescription TEXT, MediaSetID INTEGER, MediaType INTEGER, CreationDateTime DATETIME,
	ModifiedDateTime DATETIME, TotalInUseHours INTEGER, TotalCapacityBytes INTEGER, RemainingCapacityBytes INTEGER, TotalWriteBytes INTEGER,
	TotalReadBytes INTEGER, TotalSeekErrors INTEGER, TotalWriteSoftErrors INTEGER, TotalWriteHardErrors INTEGER, TotalReadSoftErrors INTEGER,
	TotalReadHardErrors INTEGER, LocationID INTEGER, LocationIndex INTEGER);
INSERT INTO Media VALUES(1, 'AE000001-0000-4000-8000-000000000001', 'LTO000001', 'Weekly full 1', 2, 1, '2026-11-01 22:00:00', '2026-12-14 23:40:00', 120, 200000000000, 80000000000, 120000000000, 2000000000, 0, 1, 0, 0, 0, 3, 0),
	(2, 'AE000002-0000-4000-8000-000000000002', 'LTO000002', 'Weekly full 2', 2, 1, '2026-11-08 22:00:00', '2026-12-07 23:35:00', 98, 200000000000, 90000000000, 110000000000, 0, 0, 0, 0, 0, 0, 3, 1),
	(3, 'AE000003-0000-4000-8000-000000000003', 'LTO000003', 'Daily', 1, 1, '2026-11-15 22:00:00', '2026-12-17 22:50:00', 60, 200000000000, 150000000000, 50000000000, 0, 0, 0, 0, 0, 0, 2, 0),
	(4, 'AE000004-0000-4000-8000-000000000004', 'DLT000004', 'Archive 2025', 1, 2, '2025-12-30 22:00:00', '2025-12-31 04:00:00', 30, 40000000000, 2000000000, 38000000000, 0, 0, 0, 0, 0, 0, 0, 0);
CREATE TABLE Schedule(ScheduleID TEXT, Recurrence TEXT, StartTime TEXT, NextDueDateTime DATETIME);
INSERT INTO Schedule VALUES('5C000001-0000-4000-8000-000000000001', 'Every week on Sunday', '22:00', '2026-12-20 22:00:00'),
	('5C000002-0000-4000-8000-000000000002', 'Every day', '23:00', '2026-12-18 23:00:00');
CREATE TABLE Script(ScriptID INTEGER, ScriptName TEXT, ScriptType TEXT, Description TEXT);
INSERT INTO Script VALUES(1, 'Server system', 'Backup Selection List', 'System drive and state of SAMPLESRV'),
	(2, 'Team files', 'Backup Selection List', 'The Shared folder'),
	(3, 'Restore budget', 'Restore Selection List', 'Budget files from last week');
CREATE TABLE BackupScriptEntries(ScriptID INTEGER, Network TEXT, DeviceSelectionName TEXT, ServerName TEXT, ResourceName TEXT, PathName TEXT, FileName TEXT);
INSERT INTO BackupScriptEntries VALUES(1, 'Microsoft Windows Network', 'WORKGROUP', 'SAMPLESRV', 'C:', '\WINDOWS', '*.*'),
	(1, 'Microsoft Windows Network', 'WORKGROUP', 'SAMPLESRV', 'System State', '\', '*.*'),
	(2, 'Microsoft Windows Network', 'WORKGROUP', 'SAMPLESRV', 'C:', '\Shared', '*.*');
CREATE TABLE RestoreScriptEntries(ScriptID INTEGER, DeviceName TEXT, ServerName TEXT, ResourceName TEXT, PathName TEXT, FileName TEXT, SetNumber INTEGER,
	MediaNumber INTEGER, MediaGuid TEXT);
INSERT INTO RestoreScriptEntries VALUES(3, 'Tape drive 0001', 'SAMPLESRV', 'C:', '\Shared\Budget', 'budget.xls', 2, 1, 'AE000003-0000-4000-8000-000000000003');
CREATE TABLE Jobs(JobID TEXT, JobName TEXT, TaskTypeID INTEGER, CurrentStatus INTEGER, SubStatus TEXT, ScheduleID TEXT, ScriptID INTEGER, Description TEXT);
INSERT INTO Jobs VALUES('10B00001-0000-4000-8000-000000000001', 'Weekly Full', 200, 18, '', '5C000001-0000-4000-8000-000000000001', 1, 'Full backup to tape'),
	('10B00002-0000-4000-8000-000000000002', 'Nightly Team Files', 200, 16, 'Backing up C:\Shared', '00000000-0000-0000-0000-000000000000', 2, 'Incremental backup to disk'),
	('10B00003-0000-4000-8000-000000000003', 'Restore Budget', 600, 12, '', '00000000-0000-0000-0000-000000000000', 3, 'Restore of the budget files');
CREATE TABLE BackupJobInstance(JobInstanceID TEXT, TargetID TEXT, MediaSetID TEXT);
INSERT INTO BackupJobInstance VALUES('10B00001-0000-4000-8000-000000000001', 'D0000002-0000-4000-8000-000000000002', '5E7A0002-0000-4000-8000-000000000002'),
	('10B00002-0000-4000-8000-000000000002', 'D1B2D000-0000-4000-8000-000000000001', '5E7A0001-0000-4000-8000-000000000001');
CREATE TABLE JobHistorySummary(JobHistoryID INTEGER PRIMARY KEY, JobID TEXT, JobName TEXT, FinalJobStatus INTEGER, ActualStartTime DATETIME, EndTime DATETIME,
	DeviceName TEXT, MediaSetName TEXT, MediaName TEXT, FinalErrorDescription TEXT, JobLogFileName TEXT);
INSERT INTO JobHistorySummary VALUES(1, '10B00001-0000-4000-8000-000000000001', 'Weekly Full', 19, '2026-12-13 22:00:00', '2026-12-14 01:40:00', 'Tape drive 0001', 'Weekly Tapes', 'LTO000001', '', 'C:\Program Files\VERITAS\Backup Exec\NT\Data\BEX_SAMPLESRV_00001.xml'),
	(2, '10B00002-0000-4000-8000-000000000002', 'Nightly Team Files', 6, '2026-12-16 23:00:00', '2026-12-16 23:02:00', 'Backup-to-Disk Folder 1', 'Keep Data Infinitely - Do Not Allow Overwrite', 'B2D000002', 'e000e020 - The job was scheduled to run, but the storage device was not available.', 'C:\Program Files\VERITAS\Backup Exec\NT\Data\BEX_SAMPLESRV_00002.xml'),
	(3, '10B00002-0000-4000-8000-000000000002', 'Nightly Team Files', 16, '2026-12-17 23:00:00', NULL, 'Backup-to-Disk Folder 1', 'Keep Data Infinitely - Do Not Allow Overwrite', 'B2D000003', '', '');
CREATE TABLE JobHistoryDetail(JobHistoryID INTEGER, JobType INTEGER, DataSizeBytes INTEGER, NumberOfFiles INTEGER, NumberOfCorruptFiles INTEGER, MediaLabel TEXT,
	BarCode TEXT, SetName TEXT, SetDescription TEXT);
INSERT INTO JobHistoryDetail VALUES(1, 200, 48318382080, 182004, 2, 'LTO000001', 'BC0001L2', 'SAMPLESRV C:', 'Weekly Full'),
	(2, 200, 0, 0, 0, '', '', '', '');
CREATE TABLE Alert(AlertID TEXT, Type INTEGER, AlertDate DATETIME, JobName TEXT, SourceMachine TEXT, DeviceName TEXT, AlertMessage TEXT, AlertText TEXT,
	AlertClearedByUser INTEGER, Response TEXT);
INSERT INTO Alert VALUES('A1000001-0000-4000-8000-000000000001', 48, '2026-12-14 01:40:00', 'Weekly Full', 'SAMPLESRV', 'Tape drive 0001', 'Job completed with exceptions', 'Job Weekly Full completed with exceptions: 2 corrupt files were skipped.', 0, ''),
	('A1000002-0000-4000-8000-000000000002', 16, '2026-12-16 23:02:00', 'Nightly Team Files', 'SAMPLESRV', 'Backup-to-Disk Folder 1', 'Job failed', 'Job Nightly Team Files failed: the storage device was not available.', 0, ''),
	('A1000003-0000-4000-8000-000000000003', 35, '2026-12-17 08:15:00', 'Restore Budget', 'SAMPLESRV', 'Tape drive 0001', 'Media request', 'Please insert media LTO000003 into Tape drive 0001 for job Restore Budget.', 0, ''),
	('A1000004-0000-4000-8000-000000000004', 64, '2026-12-10 09:00:00', '', 'SAMPLESRV', '', 'Service started', 'The Backup Exec Job Engine service started.', 1, 'OK');

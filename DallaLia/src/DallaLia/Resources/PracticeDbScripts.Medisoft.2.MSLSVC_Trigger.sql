-- Changed patients and appointments, read and marked by the service: $MSLSVC_VERSION|Triggers|MWPAT,OHAPP|1|
-- Status 'R' = ready to send. Values = name, old value, new value, ... separated by CHAR(11).
-- Rows are written only while MSLSVC_GT key 'triggers.enabled' is '1'.
CREATE TABLE [MSLSVC_Trigger] ([Id] AutoInc, [Stamp] TimeStamp, [TableType] Char(20), [KeyValue] Char(20), [Action] Char(1), [Status] Char(1), [Values] Memo, [ErrorMsg] Memo) IN DATABASE
GO
GRANT Select, Update, Insert, Delete, Alter ON [MSLSVC_Trigger] TO [TalveLin]
GO
GRANT Select, Update, Insert, Delete, Alter ON [MSLSVC_Trigger] TO [Users]
GO
CREATE TRIGGER MSLSVC_MWPAT_Insert ON MWPAT AFTER INSERT
BEGIN
   INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status])
      SELECT NOW(), 'Patient', n.[Chart Number], 'I', 'R' FROM __new n
      WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1');
END
GO
CREATE TRIGGER MSLSVC_MWPAT_Update ON MWPAT AFTER UPDATE
BEGIN
   INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status])
      SELECT NOW(), 'Patient', n.[Chart Number], 'U', 'R' FROM __new n
      WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1');
END
GO
CREATE TRIGGER MSLSVC_MWPAT_Delete ON MWPAT AFTER DELETE
BEGIN
   INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status])
      SELECT NOW(), 'Patient', o.[Chart Number], 'D', 'R' FROM __old o
      WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1');
END
GO
CREATE TRIGGER MSLSVC_OHAPP_Insert ON OHAPP AFTER INSERT
BEGIN
   INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status], [Values])
      SELECT NOW(), 'Appointment', CAST(n.[ID] AS SQL_VARCHAR(20)), 'I', 'R',
         'Status' + CHAR(11) + CHAR(11) + IFNULL(TRIM(n.[Status]), '') + CHAR(11) +
         'User' + CHAR(11) + CHAR(11) + IFNULL(TRIM(n.[User Code]), '')
      FROM __new n
      WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1');
END
GO
CREATE TRIGGER MSLSVC_OHAPP_Update ON OHAPP AFTER UPDATE
BEGIN
   INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status], [Values])
      SELECT NOW(), 'Appointment', CAST(n.[ID] AS SQL_VARCHAR(20)), 'U', 'R',
         'Status' + CHAR(11) + IFNULL(TRIM(o.[Status]), '') + CHAR(11) + IFNULL(TRIM(n.[Status]), '') + CHAR(11) +
         'User' + CHAR(11) + IFNULL(TRIM(o.[User Code]), '') + CHAR(11) + IFNULL(TRIM(n.[User Code]), '')
      FROM __old o, __new n
      WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1');
END
GO
CREATE TRIGGER MSLSVC_OHAPP_Delete ON OHAPP AFTER DELETE
BEGIN
   INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status], [Values])
      SELECT NOW(), 'Appointment', CAST(o.[ID] AS SQL_VARCHAR(20)), 'D', 'R',
         'Status' + CHAR(11) + IFNULL(TRIM(o.[Status]), '') + CHAR(11) + CHAR(11) +
         'User' + CHAR(11) + IFNULL(TRIM(o.[User Code]), '') + CHAR(11)
      FROM __old o
      WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1');
END

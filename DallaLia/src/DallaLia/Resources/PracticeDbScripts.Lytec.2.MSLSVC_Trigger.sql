-- Changed patients and appointments, read and marked by the service: $MSLSVC_VERSION|Triggers|Patient,Appointment|1|
-- Status 'R' = ready to send. Values = name, old value, new value, ... separated by CHAR(11).
-- Rows are written only while MSLSVC_GT key 'triggers.enabled' is '1'.
CREATE TABLE [MSLSVC_Trigger] ([Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [Stamp] datetime NOT NULL, [TableType] varchar(20) NOT NULL, [KeyValue] varchar(20) NOT NULL, [Action] char(1) NOT NULL, [Status] char(1) NOT NULL, [Values] nvarchar(max) NULL, [ErrorMsg] nvarchar(max) NULL)
GO
CREATE TRIGGER [MSLSVC_Patient_Insert] ON [Patient] AFTER INSERT AS
SET NOCOUNT ON
INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status])
   SELECT GETDATE(), 'Patient', i.[Chart Number], 'I', 'R' FROM inserted i
   WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1')
GO
CREATE TRIGGER [MSLSVC_Patient_Update] ON [Patient] AFTER UPDATE AS
SET NOCOUNT ON
INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status])
   SELECT GETDATE(), 'Patient', i.[Chart Number], 'U', 'R' FROM inserted i
   WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1')
GO
CREATE TRIGGER [MSLSVC_Patient_Delete] ON [Patient] AFTER DELETE AS
SET NOCOUNT ON
INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status])
   SELECT GETDATE(), 'Patient', d.[Chart Number], 'D', 'R' FROM deleted d
   WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1')
GO
CREATE TRIGGER [MSLSVC_Appointment_Insert] ON [Appointment] AFTER INSERT AS
SET NOCOUNT ON
INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status], [Values])
   SELECT GETDATE(), 'Appointment', CAST(i.[Unique ID] AS varchar(20)), 'I', 'R',
      'Status' + CHAR(11) + CHAR(11) + ISNULL(CAST(i.[Status] AS varchar(10)), '') + CHAR(11) +
      'User' + CHAR(11) + CHAR(11) + ISNULL(CAST(i.[Modify User] AS nvarchar(50)), '')
   FROM inserted i
   WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1')
GO
CREATE TRIGGER [MSLSVC_Appointment_Update] ON [Appointment] AFTER UPDATE AS
SET NOCOUNT ON
INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status], [Values])
   SELECT GETDATE(), 'Appointment', CAST(i.[Unique ID] AS varchar(20)), 'U', 'R',
      'Status' + CHAR(11) + ISNULL(CAST(d.[Status] AS varchar(10)), '') + CHAR(11) + ISNULL(CAST(i.[Status] AS varchar(10)), '') + CHAR(11) +
      'User' + CHAR(11) + ISNULL(CAST(d.[Modify User] AS nvarchar(50)), '') + CHAR(11) + ISNULL(CAST(i.[Modify User] AS nvarchar(50)), '')
   FROM inserted i JOIN deleted d ON d.[Unique ID] = i.[Unique ID]
   WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1')
GO
CREATE TRIGGER [MSLSVC_Appointment_Delete] ON [Appointment] AFTER DELETE AS
SET NOCOUNT ON
INSERT INTO [MSLSVC_Trigger] ([Stamp], [TableType], [KeyValue], [Action], [Status], [Values])
   SELECT GETDATE(), 'Appointment', CAST(d.[Unique ID] AS varchar(20)), 'D', 'R',
      'Status' + CHAR(11) + ISNULL(CAST(d.[Status] AS varchar(10)), '') + CHAR(11) + CHAR(11) +
      'User' + CHAR(11) + ISNULL(CAST(d.[Modify User] AS nvarchar(50)), '') + CHAR(11)
   FROM deleted d
   WHERE EXISTS (SELECT * FROM [MSLSVC_GT] WHERE [Key] = 'triggers.enabled' AND [Val] = '1')

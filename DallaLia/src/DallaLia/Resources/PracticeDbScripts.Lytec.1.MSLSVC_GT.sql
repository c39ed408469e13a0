-- Key/value table of the service: $MSLSVC_VERSION|GT||0|
-- Version 0 runs every time, so it creates the table only when missing.
IF OBJECT_ID(N'MSLSVC_GT', N'U') IS NULL
   CREATE TABLE [MSLSVC_GT] ([Key] varchar(100) NOT NULL PRIMARY KEY, [Val] nvarchar(max) NULL)

-- Key/value table of the service: $MSLSVC_VERSION|GT||0|
-- Version 0 runs every time (it is also sent to local-Advantage clients), so it creates the table only when missing.
IF NOT EXISTS (SELECT * FROM system.tables WHERE Name = 'MSLSVC_GT') THEN
   CREATE TABLE [MSLSVC_GT] ([Key] Char(100), [Val] Memo) IN DATABASE;
   GRANT Select, Update, Insert, Delete, Alter ON [MSLSVC_GT] TO [TalveLin];
   GRANT Select, Update, Insert, Delete, Alter ON [MSLSVC_GT] TO [Users];
END IF;

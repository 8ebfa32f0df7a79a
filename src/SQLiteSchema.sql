-- The SQLite log database: the tables that InsertData(SQLiteConnection) of the messages writes to.
CREATE TABLE Events (MessageID TEXT, EventCode TEXT, Category INTEGER, ProcessID TEXT, TransactionID TEXT, StartTime TEXT, EndTime TEXT, LinkedMessage TEXT);
CREATE TABLE EventProperties (MessageID TEXT, Keyword TEXT, Value TEXT, TransactionID TEXT);
CREATE TABLE Gaps (MessageID TEXT, GapCount INTEGER, ProcessID TEXT, GapTime TEXT);
CREATE TABLE Processes (ProcessID TEXT);
CREATE TABLE ProcessProperties (ProcessID TEXT, Name TEXT, Value TEXT);

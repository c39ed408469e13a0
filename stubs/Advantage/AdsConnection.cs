// Stands in for the Advantage database provider (Advantage.Data.Provider): AdsConnection, its transaction
// and AdsException, handing the work on to SQLite. A Data Source naming a file (a data dictionary such as
// <practice>\MWDDF.ADD) opens that file as a SQLite database; one naming a folder opens the folder's free
// tables, kept in the one SQLite file FreeTables.sqlite inside it. Windows paths are turned into real ones.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace Advantage.Data.Provider {
	public class AdsConnection : DbConnection {
		public const string FreeTablesFile = "FreeTables.sqlite";

		// Locks of every open connection: table locks by "<file>|<TABLE>", row locks by "<file>|<TABLE>|<rowid>".
		private static readonly Dictionary<string, AdsConnection> TableLocks = new Dictionary<string, AdsConnection>();
		private static readonly Dictionary<string, AdsConnection> RowLocks = new Dictionary<string, AdsConnection>();

		private string connectionString = "";
		internal SQLiteConnection Inner;
		internal string FileName;
		internal AdsTransaction Tran;

		public AdsConnection() {
		}

		public AdsConnection(string connectionString) {
			ConnectionString = connectionString;
		}

		// Connections are not kept in a pool here; this closes any SQLite keeps.
		public static void FlushConnectionPool() {
			SQLiteConnection.ClearAllPools();
		}

		public override string ConnectionString { get { return connectionString; } set { connectionString = value ?? ""; } }
		public override string Database { get { return FileName; } }
		public override string DataSource { get { return FileName; } }
		public override string ServerVersion { get { return Inner == null ? "" : Inner.ServerVersion; } }
		public override ConnectionState State { get { return Inner == null ? ConnectionState.Closed : Inner.State; } }

		public override void ChangeDatabase(string databaseName) {
			throw new NotSupportedException("AdsConnection.ChangeDatabase");
		}

		public override void Open() {
			string source = connectionString.Split(';').Select(p => p.Split(new[] { '=' }, 2))
				.Where(kv => kv.Length == 2 && kv[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
				.Select(kv => kv[1].Trim()).LastOrDefault() ?? "";
			if (Path.DirectorySeparatorChar == '/')
				source = source.Replace('\\', '/');
			FileName = Directory.Exists(source) ? Path.Combine(source, FreeTablesFile) : source;
			var csb = new SQLiteConnectionStringBuilder { DataSource = FileName, FailIfMissing = true, JournalMode = SQLiteJournalModeEnum.Wal };
			Inner = new SQLiteConnection(csb.ToString());
			try {
				Inner.Open();
			}
			catch (SQLiteException ex) {
				Inner.Dispose();
				Inner = null;
				throw new AdsException(ex, FileName);
			}
		}

		public override void Close() {
			if (Tran != null)
				Tran.Rollback();
			Unlock(true);
			if (Inner != null)
				Inner.Dispose();
			Inner = null;
		}

		protected override void Dispose(bool disposing) {
			if (disposing)
				Close();
			base.Dispose(disposing);
		}

		public new AdsCommand CreateCommand() {
			return new AdsCommand { Connection = this };
		}

		protected override DbCommand CreateDbCommand() {
			return CreateCommand();
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) {
			if (Tran != null)
				throw new InvalidOperationException("AdsConnection: a transaction is already open");
			return Tran = new AdsTransaction(this, isolationLevel);
		}

		private string TableKey(string table) {
			return FileName + "|" + table.Trim('[', ']').ToUpperInvariant();
		}

		// Whether another connection holds the table, or (rowIds null) any row of it, or one of the rows.
		private bool OthersHold(string key, IEnumerable<long> rowIds) {
			AdsConnection owner;
			if (TableLocks.TryGetValue(key, out owner) && owner != this)
				return true;
			if (rowIds == null)
				return RowLocks.Any(held => held.Value != this && held.Key.StartsWith(key + "|"));
			return rowIds.Any(id => RowLocks.TryGetValue(key + "|" + id, out owner) && owner != this);
		}

		// Throws AdsException 5035 when another connection holds what is asked for; otherwise takes the rows
		// (until the transaction ends) or, rowIds null, the table (until unlocked) when take is set.
		internal void Lock(string table, ICollection<long> rowIds, bool take) {
			string key = TableKey(table);
			lock (TableLocks) {
				if (OthersHold(key, rowIds))
					throw new AdsException(5035, "The record or table is locked by another user: " + table);
				if (take && rowIds == null)
					TableLocks[key] = this;
				else if (take)
					foreach (long id in rowIds)
						RowLocks[key + "|" + id] = this;
			}
		}

		internal bool OthersHold(string table) {
			lock (TableLocks)
				return OthersHold(TableKey(table), null);
		}

		internal bool HoldsTable(string table) {
			AdsConnection owner;
			lock (TableLocks)
				return TableLocks.TryGetValue(TableKey(table), out owner) && owner == this;
		}

		internal void UnlockTable(string table) {
			lock (TableLocks)
				if (HoldsTable(table))
					TableLocks.Remove(TableKey(table));
		}

		// Gives up the row locks (at the end of a transaction), and the table locks too when closing.
		internal void Unlock(bool tablesToo) {
			lock (TableLocks) {
				foreach (string key in RowLocks.Where(held => held.Value == this).Select(held => held.Key).ToList())
					RowLocks.Remove(key);
				foreach (string key in TableLocks.Where(held => held.Value == this && tablesToo).Select(held => held.Key).ToList())
					TableLocks.Remove(key);
			}
		}
	}

	// The SQLite transaction begins at the first statement that writes, so a transaction that only holds row
	// locks keeps no SQLite lock and sees what others write meanwhile.
	public class AdsTransaction : DbTransaction {
		private readonly AdsConnection con;
		private readonly IsolationLevel level;
		private SQLiteTransaction inner;

		internal AdsTransaction(AdsConnection con, IsolationLevel level) {
			this.con = con;
			this.level = level;
		}

		protected override DbConnection DbConnection { get { return con; } }
		public override IsolationLevel IsolationLevel { get { return level; } }

		internal void BeginWrite() {
			if (inner == null)
				inner = con.Inner.BeginTransaction(IsolationLevel.Serializable);
		}

		public override void Commit() {
			End(true);
		}

		public override void Rollback() {
			End(false);
		}

		private void End(bool commit) {
			if (con.Tran != this)
				throw new InvalidOperationException("AdsTransaction: the transaction has ended");
			con.Tran = null;
			con.Unlock(false);
			if (inner == null)
				return;
			if (commit)
				inner.Commit();
			else
				inner.Rollback();
			inner.Dispose();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && con.Tran == this)
				Rollback();
			base.Dispose(disposing);
		}
	}

	public class AdsException : DbException {
		public int Number { get; private set; }

		public AdsException(int number, string message) : base(message) {
			Number = number;
		}

		// SQLite's busy and locked results are Advantage's 5035 (locked); other errors keep SQLite's code.
		internal AdsException(SQLiteException ex, string what)
			: base(ex.Message + " (" + what + ")", ex) {
			Number = ex.ResultCode == SQLiteErrorCode.Busy || ex.ResultCode == SQLiteErrorCode.Locked ? 5035 : (int)ex.ResultCode;
		}
	}
}

// Stands in for the Advantage database provider (Advantage.Data.Provider): AdsCommand, AdsExtendedReader and
// the rewriting of the Advantage SQL the service and the plug-in send into SQLite SQL.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Advantage.Data.Provider {
	public class AdsCommand : DbCommand {
		private readonly SQLiteCommand holder = new SQLiteCommand();	// holds the parameters as they are set
		private SQLiteCommand run;
		private AdsConnection con;
		private int? lockedRows;

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; } = CommandType.Text;
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		protected override DbConnection DbConnection { get { return con; } set { con = (AdsConnection)value; } }
		protected override DbParameterCollection DbParameterCollection { get { return holder.Parameters; } }
		// Statements always run in the connection's open transaction.
		protected override DbTransaction DbTransaction { get { return con == null ? null : con.Tran; } set { } }

		public override void Cancel() {
		}

		public override void Prepare() {
		}

		protected override DbParameter CreateDbParameter() {
			return new SQLiteParameter();
		}

		public override int ExecuteNonQuery() {
			return Wrap(() => { var c = Build(); return lockedRows ?? c.ExecuteNonQuery(); });
		}

		public override object ExecuteScalar() {
			return Wrap(() => Build().ExecuteScalar());
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
			return Wrap(() => Build().ExecuteReader(behavior));
		}

		// CommandType.TableDirect: CommandText names a table, which must exist.
		public AdsExtendedReader ExecuteExtendedReader() {
			if (CommandType != CommandType.TableDirect)
				throw new NotSupportedException("AdsCommand.ExecuteExtendedReader needs CommandType.TableDirect");
			string table = "[" + CommandText.Trim().Trim('[', ']') + "]";
			Wrap(() => {
				using (var c = new SQLiteCommand("select * from " + table + " where 0", con.Inner))
					return c.ExecuteNonQuery();
			});
			return new AdsExtendedReader(con, table);
		}

		protected override void Dispose(bool disposing) {
			if (disposing && run != null)
				run.Dispose();
			base.Dispose(disposing);
		}

		private T Wrap<T>(Func<T> work) {
			try {
				return work();
			}
			catch (SQLiteException ex) {
				throw new AdsException(ex, CommandText);
			}
		}

		// The SQLite command for CommandText: translated, with the parameters it names, after the lock checks.
		private SQLiteCommand Build() {
			// The stored procedures of the Medisoft practice scripts (MSLSVC_sp_ImportTransaction) are not made yet.
			if (CommandType == CommandType.StoredProcedure)
				throw new NotSupportedException("AdsCommand: no stored procedure " + CommandText);
			List<string> names;
			string sql = AdsSql.Translate(CommandText, out names);
			if (run != null)
				run.Dispose();
			run = new SQLiteCommand(sql, con.Inner);
			string table;
			Dictionary<string, string> columns = AdsSql.BoundColumns(sql, out table);
			Dictionary<string, string> types = table == null ? null : ColumnTypes(table);
			foreach (string name in names.Distinct(StringComparer.OrdinalIgnoreCase)) {
				var par = holder.Parameters.Cast<DbParameter>().LastOrDefault(p => p.ParameterName.TrimStart(':', '@').Equals(name, StringComparison.OrdinalIgnoreCase));
				string column, type = null;
				if (columns.TryGetValue(name, out column) && !types.TryGetValue(column, out type))
					type = "";
				if (par != null)
					run.Parameters.Add(new SQLiteParameter(":" + name, AdsSql.Value(par.Value, type)));
			}
			lockedRows = null;
			if (Regex.IsMatch(sql, @"^\s*(select|pragma)\b", RegexOptions.IgnoreCase))
				return run;

			// A write: Advantage locks the rows an update or delete touches until the transaction ends, and callers
			// lock a row by "update T set [X]=[X] where ...". Such an update only takes the row locks here.
			Match m = Regex.Match(sql, @"^\s*(?:update\s+(?<t>\[[^\]]+\]|\w+)\s+set\s+(?<set>.*?)|delete\s+from\s+(?<t>\[[^\]]+\]|\w+))(?:\s+where\s+(?<w>.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			Match insert = Regex.Match(sql, @"^\s*insert\s+into\s+(\[[^\]]+\]|\w+)", RegexOptions.IgnoreCase);
			if (m.Success) {
				Match self = Regex.Match(m.Groups["set"].Value.Trim(), @"^(\[[^\]]+\]|\w+)\s*=\s*(\[[^\]]+\]|\w+)$");
				bool lockOnly = con.Tran != null && self.Success && self.Groups[1].Value.Equals(self.Groups[2].Value, StringComparison.OrdinalIgnoreCase);
				if (lockOnly || con.OthersHold(m.Groups["t"].Value)) {
					List<long> rowIds = RowIds(m.Groups["t"].Value, m.Groups["w"].Success ? m.Groups["w"].Value : "1");
					con.Lock(m.Groups["t"].Value, rowIds, lockOnly);
					if (lockOnly) {
						lockedRows = rowIds.Count;
						run.CommandText = "select 0 where 0";
						return run;
					}
				}
			}
			else if (insert.Success)
				con.Lock(insert.Groups[1].Value, new long[0], false);
			if (con.Tran != null)
				con.Tran.BeginWrite();
			return run;
		}

		private List<long> RowIds(string table, string where) {
			var ids = new List<long>();
			using (var q = new SQLiteCommand("select rowid from " + table + " where " + where, con.Inner)) {
				foreach (SQLiteParameter p in run.Parameters)
					q.Parameters.Add(new SQLiteParameter(p.ParameterName, p.Value));
				using (var r = q.ExecuteReader())
					while (r.Read())
						ids.Add(r.GetInt64(0));
			}
			return ids;
		}

		private Dictionary<string, string> ColumnTypes(string table) {
			var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			using (var q = new SQLiteCommand("pragma table_info(" + table + ")", con.Inner))
			using (var r = q.ExecuteReader())
				while (r.Read())
					types[r.GetString(1)] = r.IsDBNull(2) ? "" : r.GetString(2);
			return types;
		}
	}

	// What ExecuteExtendedReader opens: a table, to lock for this connection alone.
	public class AdsExtendedReader : IDisposable {
		private readonly AdsConnection con;
		private readonly string table;

		internal AdsExtendedReader(AdsConnection con, string table) {
			this.con = con;
			this.table = table;
		}

		// Throws AdsException 5035 when another connection holds the table or a row of it.
		public void LockTable() {
			con.Lock(table, null, true);
		}

		public bool IsTableLocked() {
			return con.HoldsTable(table);
		}

		public void UnlockTable() {
			con.UnlockTable(table);
		}

		public void Dispose() {
			UnlockTable();
		}
	}

	internal static class AdsSql {
		private const RegexOptions IS = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		// Advantage SQL, in the forms the callers send, made into SQLite SQL; the names of the :parameters it uses
		// come back too. String literals and [names] are set aside first, so nothing inside them changes.
		// The forms of the Medisoft practice scripts (create trigger, create procedure) are not handled yet.
		internal static string Translate(string sql, out List<string> parameterNames) {
			var kept = new List<string>();
			string s = Regex.Replace(sql, @"'(?:[^']|'')*'|\[[^\]]*\]", m => {
				kept.Add(m.Value);
				return (m.Value[0] == '\'' ? "\u0001" : "\u0003") + (kept.Count - 1) + "\u0002";
			});
			parameterNames = new List<string>();
			if (Regex.IsMatch(s, @"^\s*grant\b", IS))
				return "select 0 where 0";	// rights are not kept here
			s = Regex.Replace(s, @"\s+in\s+database\s*$", "", IS);
			s = Regex.Replace(s, @"\bisnull\s*\(", "ifnull(", IS);
			s = Regex.Replace(s, @"\btrue\b", "1", IS);
			s = Regex.Replace(s, @"\bfalse\b", "0", IS);
			s = Regex.Replace(s, @"\blastautoinc\s*\(\s*connection\s*\)", "last_insert_rowid()", IS);
			s = Regex.Replace(s, @"\s+from\s+system\.iota\b", "", IS);
			s = Regex.Replace(s, @"\bsystem\.dictionary\b", "[system.dictionary]", IS);
			s = Regex.Replace(s, @"\bsystem\.tables\b", "(select name as Name from sqlite_master where type = 'table')", IS);
			s = Regex.Replace(s, @"\bas\s+sql_varchar\s*\(\s*\d+\s*\)", "as text", IS);
			s = Regex.Replace(s, @"(?<=\u0001\d+\u0002\s*)\+|\+(?=\s*\u0001)", "||");	// + beside a string joins strings
			// "select top n": "limit n" at the end of that select, which is the statement's or its parenthesis' end
			Match top;
			while ((top = Regex.Match(s, @"\bselect\s+top\s+(\d+)\s+", IS)).Success) {
				int end = top.Index + top.Length, depth = 0;
				for (; end < s.Length; end++) {
					if (s[end] == '(')
						depth++;
					else if (s[end] == ')' && depth-- == 0)
						break;
				}
				s = s.Substring(0, top.Index) + "select " + s.Substring(top.Index + top.Length, end - top.Index - top.Length) + " limit " + top.Groups[1].Value + s.Substring(end);
			}
			parameterNames.AddRange(Regex.Matches(s, @"(?<![:\w]):(\w+)").Cast<Match>().Select(m => m.Groups[1].Value));
			return Regex.Replace(s, "[\u0001\u0003](\\d+)\u0002", m => kept[int.Parse(m.Groups[1].Value)]);
		}

		// The column each parameter of "insert into T (columns) values (...)" or "update T set [c]=:p, ..." is bound to.
		internal static Dictionary<string, string> BoundColumns(string sql, out string table) {
			var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			table = null;
			Match m = Regex.Match(sql, @"^\s*insert\s+into\s+(\[[^\]]+\]|\w+)\s*\(([^)]*)\)\s*values\s*\(([^)]*)\)\s*$", IS);
			if (m.Success) {
				table = m.Groups[1].Value;
				string[] names = m.Groups[2].Value.Split(','), values = m.Groups[3].Value.Split(',');
				for (int i = 0; i < names.Length && i < values.Length; i++)
					if (values[i].Trim().StartsWith(":"))
						columns[values[i].Trim().Substring(1)] = names[i].Trim().Trim('[', ']');
				return columns;
			}
			m = Regex.Match(sql, @"^\s*update\s+(\[[^\]]+\]|\w+)\s+set\s+(.*?)(\s+where\s|$)", IS);
			if (m.Success) {
				table = m.Groups[1].Value;
				foreach (Match a in Regex.Matches(m.Groups[2].Value, @"(\[[^\]]+\]|\w+)\s*=\s*:(\w+)"))
					columns[a.Groups[2].Value] = a.Groups[1].Value.Trim('[', ']');
			}
			return columns;
		}

		// Dates are kept as 'yyyy-MM-dd' text, times as 'HH:mm:ss' and timestamps as 'yyyy-MM-dd HH:mm:ss', so they
		// compare as text. A value bound to a column (columnType not null) takes that column's kind; another takes
		// it from its form: 'MM/dd/yyyy' text and DateTimes at midnight are dates, 'hh:mm:ss tt' text is a time.
		internal static object Value(object value, string columnType) {
			string kind = columnType == null ? null : new[] { "TIMESTAMP", "DATE", "TIME" }.FirstOrDefault(k => columnType.ToUpperInvariant().StartsWith(k));
			if (columnType != null && kind == null)
				return value;
			DateTime d;
			var text = value as string;
			if (text != null && DateTime.TryParseExact(text.Trim(), "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
				kind = kind ?? "DATE";
			else if (text != null && DateTime.TryParseExact(text.Trim(), "h:mm:ss tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
				kind = kind ?? "TIME";
			else if (value is DateTime)
				d = (DateTime)value;
			else
				return value;
			if (kind == null)
				kind = d.TimeOfDay == TimeSpan.Zero ? "DATE" : "TIMESTAMP";
			return d.ToString(kind == "DATE" ? "yyyy-MM-dd" : kind == "TIME" ? "HH:mm:ss" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}
	}
}

// Stands in for the Advantage database provider (Advantage.Data.Provider): AdsCommand, AdsExtendedReader and
// the rewriting of the Advantage SQL the service and the plug-in send (and the practice scripts: IF NOT EXISTS,
// triggers, stored procedures) into SQLite SQL.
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
			return Wrap(() => {
				string text = AdsSql.SkipComments(CommandText);
				Match m = Regex.Match(text, @"^\s*if\s+not\s+exists\s*\((?<test>.*?)\)\s*then\b(?<body>.*)\bend\s+if\s*;?\s*$", AdsSql.IS);
				if (CommandType == CommandType.Text && m.Success)
					return RunIfNotExists(m.Groups["test"].Value, m.Groups["body"].Value);
				m = Regex.Match(text, @"^\s*create\s+procedure\s+(?<name>\w+)\s*\((?<params>.*?)\)\s*begin\b(?<body>.*)\bend\s*;?\s*$", AdsSql.IS);
				if (CommandType == CommandType.Text && m.Success)
					return KeepProcedure(m.Groups["name"].Value, m.Groups["params"].Value, m.Groups["body"].Value);
				var c = Build();
				return lockedRows ?? c.ExecuteNonQuery();
			});
		}

		// "IF NOT EXISTS (select) THEN statement; ... END IF": the statements run one by one when the select gives no row.
		private int RunIfNotExists(string test, string body) {
			using (var exists = new AdsCommand { Connection = con, CommandText = "select count(*) from (" + test + ")" })
				if (Convert.ToInt64(exists.ExecuteScalar()) > 0)
					return 0;
			int rows = 0;
			foreach (string statement in AdsSql.Statements(body))
				using (var inner = new AdsCommand { Connection = con, CommandText = statement })
					rows += Math.Max(0, inner.ExecuteNonQuery());
			return rows;
		}

		// "CREATE PROCEDURE name (parameter Type, ...) BEGIN body END" is kept, as written, in the table
		// [system.storedprocedures] of the database; CommandType.StoredProcedure runs it.
		private int KeepProcedure(string name, string parameters, string body) {
			if (con.Tran != null)
				con.Tran.BeginWrite();
			using (var c = new SQLiteCommand("create table if not exists [system.storedprocedures] ([Name] text primary key collate nocase, [Params] text, [Body] text); "
				+ "insert or replace into [system.storedprocedures] values (:name, :params, :body)", con.Inner)) {
				c.Parameters.AddWithValue(":name", name);
				c.Parameters.AddWithValue(":params", parameters);
				c.Parameters.AddWithValue(":body", body);
				return c.ExecuteNonQuery();
			}
		}

		// The body of the stored procedure CommandText, its "__input" made a row of the bound parameters; the
		// declared type of each parameter comes back too.
		private string ProcedureBody(out Dictionary<string, string> declared) {
			string parameters, body;
			using (var q = new SQLiteCommand("select [Params], [Body] from [system.storedprocedures] where [Name] = :name", con.Inner)) {
				q.Parameters.AddWithValue(":name", CommandText.Trim());
				using (var r = q.ExecuteReader()) {
					if (!r.Read())
						throw new AdsException(1, "AdsCommand: no stored procedure " + CommandText);
					parameters = r.GetString(0);
					body = r.GetString(1);
				}
			}
			declared = Regex.Matches(parameters, @"(\w+)\s+(\w+)\s*(?:\(\s*\d+\s*\))?\s*(?:,|$)").Cast<Match>()
				.ToDictionary(p => p.Groups[1].Value, p => p.Groups[2].Value, StringComparer.OrdinalIgnoreCase);
			string input = "(select " + string.Join(", ", declared.Keys.Select(p => ":" + p + " as [" + p + "]")) + ")";
			return Regex.Replace(body, @"\b__input\b", input, AdsSql.IS);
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
			if (disposing)
				holder.Dispose();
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
			List<string> names;
			Dictionary<string, string> declared = null;
			string sql = AdsSql.Translate(CommandType == CommandType.StoredProcedure ? ProcedureBody(out declared) : CommandText, out names);
			if (run != null)
				run.Dispose();
			run = new SQLiteCommand(sql, con.Inner);
			string table;
			Dictionary<string, string> columns = AdsSql.BoundColumns(sql, out table);
			Dictionary<string, string> types = table == null ? null : ColumnTypes(table);
			foreach (string name in names.Distinct(StringComparer.OrdinalIgnoreCase)) {
				var par = holder.Parameters.Cast<DbParameter>().LastOrDefault(p => p.ParameterName.TrimStart(':', '@').Equals(name, StringComparison.OrdinalIgnoreCase));
				string column, type = null;
				if (declared != null)
					declared.TryGetValue(name, out type);
				else if (columns.TryGetValue(name, out column) && !types.TryGetValue(column, out type))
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
		internal const RegexOptions IS = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		// Advantage SQL, in the forms the callers send, made into SQLite SQL; the names of the :parameters it uses
		// come back too. String literals and [names] are set aside first, so nothing inside them changes.
		internal static string Translate(string sql, out List<string> parameterNames) {
			var kept = new List<string>();
			string s = Regex.Replace(SkipComments(sql), @"'(?:[^']|'')*'|\[[^\]]*\]", m => {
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
			s = Regex.Replace(s, @"(?<=(\u0001\d+\u0002|\bchar\s*\(\s*\d+\s*\))\s*)\+|\+(?=\s*(\u0001|char\s*\())", "||", IS);	// + beside a string or CHAR(n) joins strings
			s = Regex.Replace(s, @"\bnow\s*\(\s*\)", "datetime('now', 'localtime')", IS);
			if (Regex.IsMatch(s, @"^\s*create\s+table\b", IS)) {
				s = Regex.Replace(s, @"\bautoinc\b", "integer primary key autoincrement", IS);
				s = Regex.Replace(s, @"\bmemo\b", "text", IS);
			}
			// "CREATE TRIGGER n ON T AFTER INSERT BEGIN ... FROM __new n ... END": the rows are SQLite's NEW and OLD.
			Match trigger = Regex.Match(s, @"^\s*create\s+trigger\s+(\w+)\s+on\s+(\w+)\s+after\s+(\w+)\s+begin\b", IS);
			if (trigger.Success) {
				s = "create trigger " + trigger.Groups[1].Value + " after " + trigger.Groups[3].Value + " on " + trigger.Groups[2].Value + " for each row begin" + s.Substring(trigger.Length);
				foreach (Match row in Regex.Matches(s, @"\b__(new|old)\s+(\w+)", IS))
					s = Regex.Replace(s, @"\b" + row.Groups[2].Value + @"\.", row.Groups[1].Value + ".");
				s = Regex.Replace(s, @"\s+from\s+__\w+\s+\w+(\s*,\s*__\w+\s+\w+)*", "", IS);
			}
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

		// The statement without the "-- ..." comment lines before it.
		internal static string SkipComments(string sql) {
			return Regex.Replace(sql, @"^(\s*--[^\n]*\n)+", "");
		}

		// The statements of a body separated by ";" outside string literals.
		internal static IEnumerable<string> Statements(string body) {
			return Regex.Matches(body, @"(?:'(?:[^']|'')*'|[^;'])+").Cast<Match>().Select(m => m.Value).Where(m => m.Trim() != "");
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
		// compare as text. A value bound to a column or to a stored procedure's parameter (columnType not null: the
		// column's or the declared type) takes that kind; another takes it from its form: 'MM/dd/yyyy' text and
		// DateTimes at midnight are dates, 'hh:mm:ss tt' text is a time. A decimal for a Double is a double.
		internal static object Value(object value, string columnType) {
			string kind = columnType == null ? null : new[] { "TIMESTAMP", "DATE", "TIME" }.FirstOrDefault(k => columnType.ToUpperInvariant().StartsWith(k));
			if (value is decimal && columnType != null && columnType.ToUpperInvariant() == "DOUBLE")
				return Convert.ToDouble(value);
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

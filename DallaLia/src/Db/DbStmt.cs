using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

/// <summary>
/// One command on a DbCon, with its parameters and its reader.
/// Parameters added with AddPar are bound to the next Open, Exec or Prepare and leave GetPars()
/// then; SetPar and ReOpen reuse them on the same command, RebindPars brings them back for the
/// next statement. Field reads give the default on NULL and when no row is there; column names
/// match without regard to case.
/// </summary>
public class DbStmt : IDisposable {
  /// <summary>
  /// Marks the parameters in the SQL that Insert and Update make: ':' for Advantage, '@' otherwise.
  /// </summary>
  public static char ParamChar = '@';

  private DbCon Con;
  private DbCommand Command;
  private DbCon.LogMethod Logger;
  private List<DbParameter> PendingParameters = new List<DbParameter>();
  private DbDataReader Reader;
  private Dictionary<string, int> Columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
  private bool RowNotRead;

  public bool IsEof { get; private set; } = true;

  internal DbStmt(DbCon con, DbCon.LogMethod logger) {
    Con = con;
    Logger = logger;
    Command = con.GetDbCon().CreateCommand();
  }

  public DbCon.LogMethod SetLogger(DbCon.LogMethod logger) {
    DbCon.LogMethod old = Logger;
    Logger = logger;
    return old;
  }

  private static object DbValue(object value) {
    if (value == null) return DBNull.Value;
    if (value is Enum) return Convert.ToInt32(value);
    return value;
  }

  /// <summary>
  /// Adds a parameter for the next statement, replacing one of the same name.
  /// </summary>
  public void AddPar(string name, object value) {
    DbParameter p = Command.CreateParameter();
    p.ParameterName = name;
    p.Value = DbValue(value);
    int ix = PendingParameters.FindIndex(x => x.ParameterName == name);
    if (ix < 0)
      PendingParameters.Add(p);
    else
      PendingParameters[ix] = p;
  }

  /// <summary>
  /// AddPar for each name, value pair.
  /// </summary>
  public void AddPars(params object[] nameValue) {
    for (int i = 0; i < nameValue.Length; i += 2)
      AddPar((string)nameValue[i], nameValue[i + 1]);
  }

  /// <summary>
  /// Sets the value of a parameter bound to the command, for ReOpen.
  /// </summary>
  public void SetPar(string name, object value) {
    Command.Parameters[name].Value = DbValue(value);
  }

  /// <summary>
  /// The parameters waiting for the next statement.
  /// </summary>
  public List<DbParameter> GetPars() => PendingParameters;

  /// <summary>
  /// Makes the parameters bound to the last statement wait for the next one again.
  /// </summary>
  public void RebindPars() {
    foreach (DbParameter p in Command.Parameters)
      if (!PendingParameters.Exists(x => x.ParameterName == p.ParameterName))
        PendingParameters.Add(p);
  }

  private void Bind(string sql) {
    Close();
    Command.CommandText = sql;
    Command.CommandType = CommandType.Text;
    Command.Parameters.Clear();
    Command.Parameters.AddRange(PendingParameters.ToArray());
    PendingParameters.Clear();
  }

  private void Run() {
    Command.Transaction = Con.Tran;
    if (Logger != null)
      Logger(Command.CommandText);
  }

  /// <summary>
  /// Binds the waiting parameters to sql and prepares it for ReOpen.
  /// </summary>
  public void Prepare(string sql) {
    Bind(sql);
    Command.Transaction = Con.Tran;
    Command.Prepare();
  }

  /// <summary>
  /// Runs the query; true when a row is there. That row is readable at once, and the first
  /// Read returns it.
  /// </summary>
  public bool Open(string sql) {
    Bind(sql);
    return ReOpen();
  }

  /// <summary>
  /// Runs the command of the last Open or Prepare again with its parameters.
  /// </summary>
  public bool ReOpen() {
    Close();
    Run();
    Reader = Command.ExecuteReader();
    for (int i = 0; i < Reader.FieldCount; i++)
      if (!Columns.ContainsKey(Reader.GetName(i)))
        Columns.Add(Reader.GetName(i), i);
    IsEof = !Reader.Read();
    RowNotRead = true;
    return !IsEof;
  }

  /// <summary>
  /// Moves to the next row; false past the end.
  /// </summary>
  public bool Read() {
    if (RowNotRead) {
      RowNotRead = false;
      return !IsEof;
    }
    IsEof = !Reader.Read();
    return !IsEof;
  }

  /// <summary>
  /// Runs a statement; returns the rows affected.
  /// </summary>
  public int Exec(string sql) {
    Bind(sql);
    Run();
    return Command.ExecuteNonQuery();
  }

  /// <summary>
  /// Runs a stored procedure with the waiting parameters.
  /// </summary>
  public int ExecSp(string procName) {
    Bind(procName);
    Command.CommandType = CommandType.StoredProcedure;
    Run();
    return Command.ExecuteNonQuery();
  }

  /// <summary>
  /// Inserts a row: name, value pairs.
  /// </summary>
  public int Insert(string table, params object[] nameValue) {
    StringBuilder names = new StringBuilder();
    StringBuilder values = new StringBuilder();
    for (int i = 0; i < nameValue.Length; i += 2) {
      string sep = i == 0 ? "" : ",";
      names.Append(sep + "[" + nameValue[i] + "]");
      values.Append(sep + ParamChar + "c" + i / 2);
      AddPar("c" + i / 2, nameValue[i + 1]);
    }
    return Exec("insert into [" + table + "] (" + names + ") values (" + values + ")");
  }

  /// <summary>
  /// Updates rows: name, value pairs, where a name starting with '*' is a column of the WHERE
  /// clause. Returns the rows affected.
  /// </summary>
  public int Update(string table, params object[] nameValue) {
    StringBuilder set = new StringBuilder();
    StringBuilder where = new StringBuilder();
    for (int i = 0; i < nameValue.Length; i += 2) {
      string name = (string)nameValue[i];
      string par = ParamChar + "c" + i / 2;
      if (name.StartsWith("*"))
        where.Append((where.Length == 0 ? " where " : " and ") + "[" + name.Substring(1) + "]=" + par);
      else
        set.Append((set.Length == 0 ? "" : ",") + "[" + name + "]=" + par);
      AddPar("c" + i / 2, nameValue[i + 1]);
    }
    return Exec("update [" + table + "] set " + set + where);
  }

  /// <summary>
  /// SQL Server: updates the row whose '*' marked columns match, or inserts it. The values are
  /// SQL text, such as a parameter name.
  /// </summary>
  public int SqlServerInsertOrUpdate(string table, params string[] nameValue) {
    StringBuilder where = new StringBuilder();
    StringBuilder set = new StringBuilder();
    StringBuilder names = new StringBuilder();
    StringBuilder values = new StringBuilder();
    for (int i = 0; i < nameValue.Length; i += 2) {
      string name = nameValue[i].TrimStart('*');
      if (nameValue[i].StartsWith("*"))
        where.Append((where.Length == 0 ? " where " : " and ") + "[" + name + "]=" + nameValue[i + 1]);
      else
        set.Append((set.Length == 0 ? "" : ",") + "[" + name + "]=" + nameValue[i + 1]);
      names.Append((i == 0 ? "" : ",") + "[" + name + "]");
      values.Append((i == 0 ? "" : ",") + nameValue[i + 1]);
    }
    return Exec("if exists (select * from [" + table + "]" + where + ") update [" + table + "] set " + set + where +
      " else insert into [" + table + "] (" + names + ") values (" + values + ")");
  }

  /// <summary>
  /// The value of a column in the current row; null on NULL or when no row is there.
  /// </summary>
  public object O(string col) {
    if (IsEof) return null;
    object v = Reader.GetValue(Columns[col]);
    return v is DBNull ? null : v;
  }

  public bool IsNull(string col) => O(col) == null;

  public bool HasFld(string col) => Columns.ContainsKey(col);

  public string S(string col, string def = null) {
    object v = O(col);
    return v == null ? def : Convert.ToString(v);
  }

  public int I(string col, int def = 0) {
    object v = O(col);
    return v == null ? def : Convert.ToInt32(v);
  }

  public long L(string col) {
    object v = O(col);
    return v == null ? 0 : Convert.ToInt64(v);
  }

  public decimal D(string col, decimal def) {
    object v = O(col);
    return v == null ? def : Convert.ToDecimal(v);
  }

  public double F(string col, double def) {
    object v = O(col);
    return v == null ? def : Convert.ToDouble(v);
  }

  public DateTime T(string col, DateTime def = default(DateTime)) {
    object v = O(col);
    return v == null ? def : Convert.ToDateTime(v);
  }

  /// <summary>
  /// Closes the reader, so the statement can run another query.
  /// </summary>
  public void Close() {
    if (Reader != null) {
      Reader.Dispose();
      Reader = null;
    }
    Columns.Clear();
    IsEof = true;
  }

  public void Dispose() {
    Close();
    Command.Dispose();
  }
}

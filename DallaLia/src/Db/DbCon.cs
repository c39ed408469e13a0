using System;
using System.Data.Common;

/// <summary>
/// An open ADO.NET connection with its logger and the transaction its statements join.
/// </summary>
public class DbCon : IDisposable {
  public delegate void LogMethod(string msg);

  private DbConnection Connection;
  private LogMethod Logger;
  internal DbTransaction Tran;

  /// <summary>
  /// Opens the connection. An Advantage connection sets DbStmt.ParamChar to ':'.
  /// </summary>
  public DbCon(DbConnection connection, string connStr) {
    if (connection.GetType().Name == "AdsConnection")
      DbStmt.ParamChar = ':';
    Connection = connection;
    Connection.ConnectionString = connStr;
    Connection.Open();
  }

  public DbConnection GetDbCon() => Connection;

  /// <summary>
  /// Sets the logger that statements made afterwards get; returns the previous one.
  /// </summary>
  public LogMethod SetLogger(LogMethod logger) {
    LogMethod old = Logger;
    Logger = logger;
    return old;
  }

  public DbStmt NewStmt() => NewStmt(true);

  /// <summary>
  /// A statement that logs its SQL through this connection's logger when useLogger is true.
  /// </summary>
  public DbStmt NewStmt(bool useLogger) => new DbStmt(this, useLogger ? Logger : null);

  /// <summary>
  /// A new statement already opened on its first row.
  /// </summary>
  public DbStmt OpenStmt(string sql) {
    DbStmt s = NewStmt();
    s.Open(sql);
    return s;
  }

  public void Dispose() {
    Connection.Dispose();
  }
}

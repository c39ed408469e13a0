using System;
using System.Data;
using System.Data.Common;

/// <summary>
/// A transaction on a DbCon: every statement of that connection runs inside it until End.
/// Disposing it without End rolls it back.
/// </summary>
public class DbTran : IDisposable {
  private DbCon Con;
  private DbTransaction Tran;

  public DbTran(DbCon con) {
    Con = con;
    Tran = Con.Tran = con.GetDbCon().BeginTransaction();
  }

  public DbTran(DbCon con, IsolationLevel level) {
    Con = con;
    Tran = Con.Tran = con.GetDbCon().BeginTransaction(level);
  }

  /// <summary>
  /// Commits when success is true, else rolls back.
  /// </summary>
  public void End(bool success) {
    if (success)
      Tran.Commit();
    else
      Tran.Rollback();
    Tran.Dispose();
    Tran = Con.Tran = null;
  }

  public void Dispose() {
    if (Tran != null)
      End(false);
  }
}

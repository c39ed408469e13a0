using System;

/// <summary>
/// A record lock held for a mobile session: the connection, its open transaction and statement.
/// </summary>
public class LockRec : IDisposable {
  public DbCon Con;
  public DbTran Tran;
  public DbStmt Stmt;

  public void Dispose() {
    if (Stmt != null) Stmt.Dispose();
    if (Tran != null) Tran.Dispose();
    if (Con != null) Con.Dispose();
  }
}

using System;
using System.Data.SQLite;
using System.IO;
using Xunit;

public class DbTests
{
	enum Shade { Light, Dark = 5 }

	static DbCon NewCon ()
	{
		// GetTempFileName leaves an empty file, which SQLite opens as an empty database, so each
		// test gets its own.
		var con = new DbCon (new SQLiteConnection (), "Data Source=" + Path.GetTempFileName () + ";FailIfMissing=False");
		using (var s = con.NewStmt ())
			s.Exec ("create table T (Id int, Name text, Amt real, Dt datetime)");
		return con;
	}

	[Fact]
	public void OpenStandsOnTheFirstRowWhichTheFirstReadReturns ()
	{
		using (var con = NewCon ())
		using (var s = con.NewStmt ()) {
			s.Insert ("T", "Id", 1, "Name", "one", "Amt", 2.5, "Dt", new DateTime (2024, 3, 4));
			s.Insert ("T", "Id", 2, "Name", null);
			// Open already stands on the first row, so getters work before any Read, and the first
			// Read returns that same row. Column names match in any case.
			Assert.True (s.Open ("select * from T order by Id"));
			Assert.Equal ("one", s.S ("NAME"));
			Assert.True (s.HasFld ("name"));
			Assert.True (s.Read ());
			Assert.Equal (1, s.I ("id"));
			Assert.Equal (2.5M, s.D ("Amt", 0));
			Assert.Equal (new DateTime (2024, 3, 4), s.T ("Dt"));
			Assert.True (s.Read ());
			Assert.True (s.IsNull ("Name"));
			Assert.Equal ("none", s.S ("Name", "none"));
			Assert.Equal (-1.0, s.F ("Amt", -1.0));
			Assert.Equal (DateTime.MinValue, s.T ("Dt"));
			// Past the last row, the getters return the supplied default, or null or zero when
			// none is given.
			Assert.False (s.Read ());
			Assert.True (s.IsEof);
			Assert.Equal (7, s.I ("Id", 7));
			Assert.Null (s.S ("Name"));
			Assert.False (s.Open ("select * from T where Id = 3"));
			Assert.Equal (0L, s.L ("Id"));
		}
	}

	[Fact]
	public void ParametersAreReplacedByNameAndUsedUpByTheStatement ()
	{
		using (var con = NewCon ())
		using (var s = con.NewStmt ()) {
			// The second "a" replaces the first, so two parameters remain. Dark binds as its
			// number, 5.
			s.AddPar ("a", 1);
			s.AddPars ("a", null, "e", Shade.Dark);
			Assert.Equal (2, s.GetPars ().Count);
			Assert.True (s.Open ("select @a is null as n, @e as e, typeof(@e) as t"));
			Assert.Equal (1, s.I ("n"));
			Assert.Equal (5, s.I ("e"));
			Assert.Equal ("integer", s.S ("t"));
			// Open uses the parameters up. RebindPars restores the last set, and ReOpen reruns the
			// last query with the current values.
			Assert.Empty (s.GetPars ());
			s.RebindPars ();
			Assert.True (s.Open ("select @e + 1 as v"));
			Assert.Equal (6, s.I ("v"));
			s.SetPar ("e", 10);
			Assert.True (s.ReOpen ());
			Assert.Equal (11, s.I ("v"));
		}
	}

	[Fact]
	public void UpdateFindsTheRowByTheStarredColumns ()
	{
		using (var con = NewCon ())
		using (var s = con.NewStmt ()) {
			// The starred columns select the row. Update returns the number of rows changed, which
			// is 0 when none match.
			Assert.Equal (0, s.Update ("T", "*Id", 1, "Name", "x"));
			s.Insert ("T", "Id", 1, "Name", "one");
			s.Insert ("T", "Id", 2, "Name", "two");
			Assert.Equal (1, s.Update ("T", "*Id", 2, "Name", "deux", "Amt", 3));
			s.Open ("select Id, Name, Amt from T order by Id");
			Assert.Equal ("one", s.S ("Name"));
			s.Read ();
			s.Read ();
			Assert.Equal ("deux", s.S ("Name"));
			Assert.Equal (3.0, s.F ("Amt", 0));
		}
	}

	[Fact]
	public void StatementsJoinTheTransactionAndDisposeWithoutEndRollsBack ()
	{
		using (var con = NewCon ())
		using (var s = con.NewStmt ()) {
			// Disposing the transaction without End rolls back insert 1.
			using (new DbTran (con))
				s.Insert ("T", "Id", 1);
			s.Open ("select count(*) ct from T");
			Assert.Equal (0, s.I ("ct"));
			using (var tran = new DbTran (con, System.Data.IsolationLevel.Serializable)) {
				s.Insert ("T", "Id", 2);
				// Insert 3, made after End, is still kept, so the count of 2 is rows 2 and 3.
				tran.End (success: true);
				s.Insert ("T", "Id", 3);
			}
			s.Open ("select count(*) ct from T");
			Assert.Equal (2, s.I ("ct"));
		}
	}
}

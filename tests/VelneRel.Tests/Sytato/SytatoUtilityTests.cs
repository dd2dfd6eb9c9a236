/*
 * Tests parts of the Sytato utility library: FileDatabaseProvider and its connector over a
 * temporary SQLite file, cancelling and waiting in WorkItemThreadPool, and quoting in
 * XPathUtility.CreateXPathString. Each test instance has its own database path, deleted in
 * Dispose.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Xml;
using Sytato.Utility;
using Sytato.Utility.Data;
using Sytato.Utility.Threading;
using Xunit;

namespace VelneRel.Tests.Sytato
{
	public sealed class SytatoUtilityTests : IDisposable
	{
		private readonly string m_strPath = Path.Combine(Path.GetTempPath(), "sytato-" + Guid.NewGuid().ToString("N") + ".db");

		public void Dispose()
		{
			File.Delete(m_strPath);
		}

		// Opens the file as SmartClientReadingsService does; verify checks the version row in Info.
		private FileDatabaseProvider OpenDatabase(long nVersion, Action fnCreated = null)
		{
			// The verify delegate keeps an existing file only when its Info row holds nVersion;
			// otherwise the create delegate builds the schema and calls fnCreated, which lets
			// tests count rebuilds.
			return new FileDatabaseProvider(m_strPath, str => new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = str }.ConnectionString),
				conn => conn.ExecuteScalar<long?>("select Version from Info") == nVersion,
				conn =>
				{
					conn.ExecuteNonQuery("create table Info (Version integer not null); create table T (I int, R real, S text, D date, B bool, X blob);");
					conn.ExecuteNonQuery("insert into Info (Version) values (@Version)", "Version", nVersion);
					fnCreated?.Invoke();
				});
		}

		[Fact]
		public void FileDatabaseProvider_RemakesFileThatFailsVerify_AndRollsBackUncommittedTransactions()
		{
			int nCreated = 0;
			using (var db = OpenDatabase(1, () => nCreated++))
			using (var conn = db.GetConnector())
			{
				// This transaction is disposed without a commit, so the insert of 1 is rolled back
				// and the sum below is 2.
				using (conn.BeginTransaction())
					conn.ExecuteNonQuery("insert into T (I) values (1)");
				using (conn.OpenConnection())
				using (conn.BeginTransaction())
				{
					conn.ExecuteNonQuery("insert into T (I) values (@I)", "@I", 2);
					conn.CommitTransaction();
				}
				Assert.Equal(2, conn.ExecuteScalar<int>("select sum(I) from T"));
			}
			// Same version again: the file passes verify, its one row survives and nCreated stays
			// 1.
			using (var db = OpenDatabase(1, () => nCreated++))
			using (var conn = db.GetConnector())
				Assert.Equal(1L, conn.ExecuteScalar<long>("select count(*) from T"));
			Assert.Equal(1, nCreated);

			// Version 2 fails verify, so the file is rebuilt empty and nCreated becomes 2.
			using (var db = OpenDatabase(2, () => nCreated++))
			using (var conn = db.GetConnector())
				Assert.Equal(0L, conn.ExecuteScalar<long>("select count(*) from T"));
			Assert.Equal(2, nCreated);

			// A file that is not a database at all is rebuilt too, giving nCreated 3.
			File.WriteAllText(m_strPath, "not a database");
			using (var db = OpenDatabase(2, () => nCreated++))
				Assert.Equal(2L, db.GetConnector().ExecuteScalar<long>("select Version from Info"));
			Assert.Equal(3, nCreated);
		}

		[Fact]
		public void Connector_ConvertsSqliteValuesToAskedTypes()
		{
			// Sub-second ticks check that the full precision and the UTC kind survive a round
			// trip.
			var dtUtc = new DateTime(2024, 3, 5, 6, 7, 8, DateTimeKind.Utc).AddTicks(1234567);
			var dtPlain = new DateTime(2024, 3, 5);
			using (var db = OpenDatabase(1))
			using (var conn = db.GetConnector())
			{
				// DayOfWeek.Friday is stored as 5, and the text "7" is read back later as the long
				// 7.
				conn.ExecuteNonQuery("insert into T values (@I, @R, @S, @D, @B, @X)", "I", DayOfWeek.Friday, "R", 1.5f, "S", "7", "D", dtUtc, "B", true, "X", new byte[] { 1, 2 });
				conn.ExecuteNonQuery("insert into T values (null, null, null, @D, null, null)", "D", dtPlain);
				Assert.Equal(5L, conn.ExecuteScalar<long>("select I from T where I is not null"));
				Assert.Equal(new byte[] { 1, 2 }, conn.ExecuteScalar<byte[]>("select X from T where X is not null"));
				Assert.True(conn.ExecuteScalar<bool?>("select B from T where B is not null"));
				Assert.Null(conn.ExecuteScalar<DateTime?>("select D from T where 0"));
				Assert.Null(conn.ExecuteScalar<string>("select S from T where S is null"));
				// With max(D), SQLite returns a single row whose bare columns come from the row
				// holding the latest date, the dtUtc row.
				using (var reader = conn.ExecuteReader("select I, R, S, D, B, max(D) from T order by I desc"))
				{
					int nValue; float rValue; long nText; DateTime dtValue, dtMax; bool? bValue;
					Assert.True(reader.Read());
					reader.GetValues(out nValue, out rValue, out nText, out dtValue, out bValue, out dtMax);
					Assert.Equal((5, 1.5f, 7L, true), (nValue, rValue, nText, bValue.Value));
					Assert.Equal((dtUtc, DateTimeKind.Utc), (dtValue, dtValue.Kind));
					Assert.Equal((dtUtc, DateTimeKind.Utc), (dtMax, dtMax.Kind));
				}
				using (var reader = conn.ExecuteReader("select I, D from T where I is null"))
				{
					Assert.True(reader.Read());
					Assert.Null(reader.GetValue<int?>(0));
					// A date stored without UTC kind reads back as Unspecified.
					Assert.Equal((dtPlain, DateTimeKind.Unspecified), (reader.GetValue<DateTime>(1), reader.GetValue<DateTime>(1).Kind));
				}

				// Dates read back and passed again as parameters find the rows they came from.
				foreach (var dt in new[] { dtUtc, dtPlain })
				{
					var dtRead = conn.ExecuteScalar<DateTime>("select D from T where D = @D", "D", dt);
					Assert.Equal(1L, conn.ExecuteScalar<long>("select count(*) from T where D = @D", "D", dtRead));
				}
			}
		}

		[Fact]
		public void WorkItemThreadPool_CancelAllDropsQueuedItems_WaitForAllWaitsForRunningOnes()
		{
			var pool = new WorkItemThreadPool();
			using (var gate = new ManualResetEventSlim())
			using (var started = new CountdownEvent(Environment.ProcessorCount))
			{
				// The pool runs at most ProcessorCount items at once, so the last two stay queued.
				int nFinished = 0, nDropped = 0;
				for (int n = 0; n < Environment.ProcessorCount; n++)
					pool.QueueUserWorkItem(state => { started.Signal(); gate.Wait(); Thread.Sleep(50); Interlocked.Increment(ref nFinished); });
				// Waiting for every item to start proves all workers are busy, so the next two can
				// only be queued.
				Assert.True(started.Wait(TimeSpan.FromSeconds(10)));
				pool.QueueUserWorkItem(state => Interlocked.Increment(ref nDropped));
				pool.QueueUserWorkItem(state => Interlocked.Increment(ref nDropped));
				pool.CancelAll();
				// Still false because the running items are blocked on the gate.
				Assert.False(pool.WaitForAll(TimeSpan.FromMilliseconds(50)));
				gate.Set();
				Assert.True(pool.WaitForAll(TimeSpan.FromSeconds(10)));
				// All blocking items finish, while the two cancelled ones never ran.
				Assert.Equal((Environment.ProcessorCount, 0), (nFinished, nDropped));
			}
		}

		[Theory]
		[InlineData("plain")]
		[InlineData("it's")]
		[InlineData("say \"hi\"")]
		[InlineData("'both' \"kinds\"'")]
		public void CreateXPathString_SelectsElementWithThatText(string strText)
		{
			var doc = new XmlDocument();
			doc.LoadXml("<cache><file uri='a'/><file/></cache>");
			((XmlElement) doc.DocumentElement.LastChild).SetAttribute("uri", strText);
			// The texts cover no quotes, one kind of quote and both kinds, and Assert.Same checks
			// that the built literal matches exactly the element holding that text.
			Assert.Same(doc.DocumentElement.LastChild, doc.DocumentElement.SelectSingleNode("file[@uri=" + XPathUtility.CreateXPathString(strText) + "]"));
		}
	}
}

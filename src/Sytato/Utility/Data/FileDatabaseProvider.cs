using System;
using System.Data.Common;
using System.IO;

namespace Sytato.Utility.Data
{
	/// <summary>
	/// Provides connectors to a database kept in one file, which is made (again) when it is missing or fails verification.
	/// </summary>
	public sealed class FileDatabaseProvider : IDisposable
	{
		/// <param name="strPath">The path of the database file.</param>
		/// <param name="fnCreateConnection">Creates an unopened connection to the file at the given path.</param>
		/// <param name="fnVerify">Returns whether an existing file is usable; a file that fails (or throws) is deleted.</param>
		/// <param name="fnCreate">Fills a new file, in a transaction.</param>
		public FileDatabaseProvider(string strPath, Func<string, DbConnection> fnCreateConnection, Func<Connector, bool> fnVerify, Action<Connector> fnCreate)
		{
			m_strPath = strPath;
			m_fnCreateConnection = fnCreateConnection;

			bool bValid = false;
			if (File.Exists(strPath))
			{
				try
				{
					using (var conn = GetConnector())
						bValid = fnVerify(conn);
				}
				catch (DbException)
				{
				}
				if (!bValid)
					File.Delete(strPath);
			}
			if (!bValid)
			{
				using (var conn = GetConnector())
				using (conn.BeginTransaction())
				{
					fnCreate(conn);
					conn.CommitTransaction();
				}
			}
		}

		public Connector GetConnector()
		{
			if (m_bDisposed)
				throw new ObjectDisposedException(GetType().Name);
			return new Connector(m_fnCreateConnection(m_strPath));
		}

		public void Dispose()
		{
			m_bDisposed = true;
		}

		private readonly string m_strPath;
		private readonly Func<string, DbConnection> m_fnCreateConnection;
		private bool m_bDisposed;
	}
}

using System;
using System.Data.Common;

namespace Sytato.Utility.Data
{
	/// <summary>
	/// Runs commands on one connection. OpenConnection and BeginTransaction return scopes that may nest; a command run
	/// outside any scope opens the connection for itself. Parameters are name/value pairs, names with or without '@'.
	/// </summary>
	public sealed class Connector : IDisposable
	{
		internal Connector(DbConnection connection)
		{
			m_connection = connection;
		}

		/// <summary>
		/// Keeps the connection open until the returned scope is disposed.
		/// </summary>
		public IDisposable OpenConnection()
		{
			if (m_nOpenCount++ == 0)
				m_connection.Open();
			return new Scope(CloseConnection);
		}

		/// <summary>
		/// Begins a transaction that is rolled back when the returned scope is disposed unless it was committed.
		/// </summary>
		public IDisposable BeginTransaction()
		{
			IDisposable scopeOpen = OpenConnection();
			m_transaction = m_connection.BeginTransaction();
			return new Scope(() =>
				{
					DisposableUtility.Dispose(ref m_transaction);
					scopeOpen.Dispose();
				});
		}

		public void CommitTransaction()
		{
			m_transaction.Commit();
			DisposableUtility.Dispose(ref m_transaction);
		}

		public T ExecuteScalar<T>(string strSql, params object[] aobjNameValuePairs)
		{
			using (var reader = ExecuteReader(strSql, aobjNameValuePairs))
				return reader.Read() ? reader.GetValue<T>(0) : default(T);
		}

		public int ExecuteNonQuery(string strSql, params object[] aobjNameValuePairs)
		{
			using (OpenConnection())
			using (var command = CreateCommand(strSql, aobjNameValuePairs))
				return command.ExecuteNonQuery();
		}

		/// <summary>
		/// Runs a query; the connection stays open until the returned reader is disposed.
		/// </summary>
		public ConnectorDataReader ExecuteReader(string strSql, params object[] aobjNameValuePairs)
		{
			IDisposable scopeOpen = OpenConnection();
			DbCommand command = null;
			try
			{
				command = CreateCommand(strSql, aobjNameValuePairs);
				return new ConnectorDataReader(command.ExecuteReader(), command, scopeOpen);
			}
			catch
			{
				if (command != null)
					command.Dispose();
				scopeOpen.Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			DisposableUtility.Dispose(ref m_transaction);
			m_connection.Dispose();
		}

		private DbCommand CreateCommand(string strSql, object[] aobjNameValuePairs)
		{
			DbCommand command = m_connection.CreateCommand();
			command.CommandText = strSql;
			command.Transaction = m_transaction;
			for (int nIndex = 0; nIndex < aobjNameValuePairs.Length; nIndex += 2)
			{
				var strName = (string) aobjNameValuePairs[nIndex];
				object objValue = aobjNameValuePairs[nIndex + 1];
				if (objValue is Enum)
					objValue = Convert.ChangeType(objValue, Enum.GetUnderlyingType(objValue.GetType()));
				DbParameter parameter = command.CreateParameter();
				parameter.ParameterName = strName.StartsWith("@", StringComparison.Ordinal) ? strName : "@" + strName;
				parameter.Value = objValue ?? DBNull.Value;
				command.Parameters.Add(parameter);
			}
			return command;
		}

		private void CloseConnection()
		{
			if (--m_nOpenCount == 0)
				m_connection.Close();
		}

		private sealed class Scope : IDisposable
		{
			public Scope(Action fnDispose)
			{
				m_fnDispose = fnDispose;
			}

			public void Dispose()
			{
				Action fnDispose = m_fnDispose;
				m_fnDispose = null;
				if (fnDispose != null)
					fnDispose();
			}

			private Action m_fnDispose;
		}

		private readonly DbConnection m_connection;
		private DbTransaction m_transaction;
		private int m_nOpenCount;
	}
}

using System;
using System.Data.Common;
using System.Globalization;

namespace Sytato.Utility.Data
{
	/// <summary>
	/// Reads the rows of a query run by a <see cref="Connector"/>, converting each value to the asked type.
	/// </summary>
	public sealed class ConnectorDataReader : IDisposable
	{
		internal ConnectorDataReader(DbDataReader reader, DbCommand command, IDisposable scopeOpen)
		{
			m_reader = reader;
			m_command = command;
			m_scopeOpen = scopeOpen;
		}

		public bool Read()
		{
			return m_reader.Read();
		}

		/// <summary>
		/// Gets the value of a column as T: null gives default(T); dates stored as text are parsed back exactly as
		/// written, with DateTimeKind.Utc for text ending in 'Z' and DateTimeKind.Unspecified otherwise.
		/// </summary>
		public T GetValue<T>(int nIndex)
		{
			if (m_reader.IsDBNull(nIndex))
				return default(T);
			Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			object objValue = m_reader.GetValue(nIndex);
			if (type == typeof(DateTime))
			{
				// The provider's own DateTime conversion loses the kind, so the stored text is parsed here.
				if (objValue is DateTime)
					objValue = m_reader.GetString(nIndex);
				var strValue = objValue as string;
				if (strValue != null)
					objValue = DateTime.Parse(strValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			}
			return (T) (type.IsInstanceOfType(objValue) ? objValue : Convert.ChangeType(objValue, type, CultureInfo.InvariantCulture));
		}

		public void GetValues<T1, T2>(out T1 value1, out T2 value2)
		{
			value1 = GetValue<T1>(0);
			value2 = GetValue<T2>(1);
		}

		public void GetValues<T1, T2, T3>(out T1 value1, out T2 value2, out T3 value3)
		{
			GetValues(out value1, out value2);
			value3 = GetValue<T3>(2);
		}

		public void GetValues<T1, T2, T3, T4>(out T1 value1, out T2 value2, out T3 value3, out T4 value4)
		{
			GetValues(out value1, out value2, out value3);
			value4 = GetValue<T4>(3);
		}

		public void GetValues<T1, T2, T3, T4, T5>(out T1 value1, out T2 value2, out T3 value3, out T4 value4, out T5 value5)
		{
			GetValues(out value1, out value2, out value3, out value4);
			value5 = GetValue<T5>(4);
		}

		public void GetValues<T1, T2, T3, T4, T5, T6>(out T1 value1, out T2 value2, out T3 value3, out T4 value4, out T5 value5, out T6 value6)
		{
			GetValues(out value1, out value2, out value3, out value4, out value5);
			value6 = GetValue<T6>(5);
		}

		public void Dispose()
		{
			m_reader.Dispose();
			m_command.Dispose();
			m_scopeOpen.Dispose();
		}

		private readonly DbDataReader m_reader;
		private readonly DbCommand m_command;
		private readonly IDisposable m_scopeOpen;
	}
}

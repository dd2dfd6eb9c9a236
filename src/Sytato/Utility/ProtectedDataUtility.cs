using System;
using System.Security.Cryptography;
using System.Text;

namespace Sytato.Utility
{
	/// <summary>
	/// Protects text for the current user with DPAPI (Windows only); the protected form is Base64 text.
	/// </summary>
	public static class ProtectedDataUtility
	{
		public static string Protect(string strText)
		{
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(strText), null, DataProtectionScope.CurrentUser));
		}

		public static string Unprotect(string strProtected)
		{
			return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(strProtected), null, DataProtectionScope.CurrentUser));
		}
	}
}

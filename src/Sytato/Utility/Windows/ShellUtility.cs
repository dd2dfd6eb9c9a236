/*
 * Creates a shortcut file by late binding to the WScript.Shell COM object. Its CreateShortcut
 * returns a shortcut object; TargetPath and Arguments are set on it by name, and then Save writes
 * it. Both COM objects are released in the finally block, even when a step throws.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Sytato.Utility.Windows
{
	public static class ShellUtility
	{
		/// <summary>
		/// Creates (or overwrites) a .lnk shortcut through the WScript.Shell COM object, late bound.
		/// </summary>
		public static void CreateShortcut(string strShortcutPath, string strTargetPath, string strArguments)
		{
			object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
			object shortcut = null;
			try
			{
				shortcut = Invoke(shell, "CreateShortcut", BindingFlags.InvokeMethod, strShortcutPath);
				Invoke(shortcut, "TargetPath", BindingFlags.SetProperty, strTargetPath);
				Invoke(shortcut, "Arguments", BindingFlags.SetProperty, strArguments);
				Invoke(shortcut, "Save", BindingFlags.InvokeMethod);
			}
			finally
			{
				if (shortcut != null)
					Marshal.FinalReleaseComObject(shortcut);
				Marshal.FinalReleaseComObject(shell);
			}
		}

		private static object Invoke(object target, string strMember, BindingFlags flags, params object[] args)
		{
			// InvokeMember on the object's runtime type dispatches to the COM member by its name.
			return target.GetType().InvokeMember(strMember, flags, null, target, args);
		}
	}
}

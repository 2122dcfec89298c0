using System;
using System.Runtime.InteropServices;

namespace DriverConfig.PInvoke
{
	/// <summary>
	/// Вызовы WinAPI
	/// </summary>
	internal static class NativeMethods
	{
		private const int E_FAIL = unchecked((int)0x80004005);

		[DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
		private static extern int UxThemeSetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);

		/// <summary>
		/// Sets the visual style of a window. The theme is cosmetic: where uxtheme cannot be loaded
		/// the call returns E_FAIL instead of throwing.
		/// </summary>
		public static int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList)
		{
			try
			{
				return UxThemeSetWindowTheme(hWnd, pszSubAppName, pszSubIdList);
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				return E_FAIL;
			}
		}
	}
}

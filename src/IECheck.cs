using System.Runtime.InteropServices;

namespace Observer
{
	/// <summary>
	/// Asks Internet Explorer about the process that it runs the helper in.
	/// </summary>
	public static class IECheck
	{
		[DllImport("ieframe.dll")]
		private static extern int IEIsProtectedModeProcess(out bool pbResult);

		/// <summary>
		/// True when this Internet Explorer process runs in protected mode. Throws where
		/// ieframe.dll is missing.
		/// </summary>
		public static bool IsIEInProtectedMode()
		{
			bool result;
			Marshal.ThrowExceptionForHR(IEIsProtectedModeProcess(out result));
			return result;
		}
	}
}

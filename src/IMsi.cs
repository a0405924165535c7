using System;

namespace ProxyHelperManaged
{
	/// <summary>
	/// The Windows Installer session that the installer hands to CommonHelper: log, properties
	/// and error dialogs.
	/// </summary>
	public interface IMsi
	{
		void Log(string format, params object[] args);

		void Log(Exception ex);

		/// <summary>
		/// Returns the button chosen: 1 is OK, 2 is Cancel.
		/// </summary>
		int ShowErrorDialog(MessageBoxFlags flags, string format, params object[] args);

		void ReportDiagnostic(string category, string format, params object[] args);

		string GetProperty(string name, bool raw = false);

		void SetProperty(string name, string value);
	}

	public enum MessageBoxFlags
	{
		MB_OK = 0,
		MB_OKCANCEL = 1
	}
}

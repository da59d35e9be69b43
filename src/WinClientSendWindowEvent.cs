/*
 * Declares user32 imports to find a window by class or title, get its parent, send it a message
 * and bring it forward, with handles passed as int.
 */
namespace velrito.winclient.WinClientSendWindowEvent
{
	using System.Runtime.InteropServices;

	public class WinClientSendWindowEventClass
	{
		[DllImport("user32.dll")]
		public static extern int FindWindow(string className, string windowName);

		[DllImport("user32.dll")]
		public static extern int GetParent(int hWnd);

		[DllImport("user32.dll")]
		public static extern int SendMessage(int hWnd, uint msg, int wParam, int lParam);

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(int hWnd);
	}
}

/*
 * Runs one server session on a dedicated STA thread and blocks the caller until it ends. Work
 * connects, then loops request, process, response for as long as the server reports a connection.
 * After the loop it disconnects and logs either the normal end or the first step that failed. A
 * failed Connect returns at once, without Disconnect.
 */
using System;
using System.Threading;

namespace DesktopCardService
{
	/// <summary>
	/// Obsługa zadania na wątku STA (implementacje otwierają z niego okna PIN): połączenie, pętla
	/// żądanie - przetworzenie - odpowiedź, rozłączenie.
	/// </summary>
	internal class ThreadClass
	{
		private ServerInterface srv;

		public ThreadClass(ServerInterface server)
		{
			srv = server;
		}

		public static string getOsName()
		{
			return (Environment.OSVersion.VersionString);
		}

		public void Run()
		{
			Thread t = new Thread(Work);
			// The apartment state must be set before Start, and Join makes Run synchronous for its
			// caller.
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			t.Join();
		}

		private void Work()
		{
			string name = srv.GetInterfaceProtocolName();
			MainForm.mLog.Log(true, "start:" + name);
			if (!srv.Connect())
			{
				MainForm.mLog.Log(true, "connect failed:" + srv.errorText);
				return;
			}
			string failed = null;
			while (srv.IsConnected())
			{
				string request, response, error;
				int iv = 0;
				if (!srv.GetRequest(out request))
				{
					failed = "get request:" + srv.errorText;
					break;
				}
				// Each request gets null and a fresh zero iv. A failure in any of the three steps
				// ends the loop, so one bad request closes the whole session.
				if (!srv.ProcessRequest(request, null, ref iv, out response, out error))
				{
					failed = "process request:" + error;
					break;
				}
				if (!srv.SendResponse(response))
				{
					failed = "send response:" + srv.errorText;
					break;
				}
			}
			srv.Disconnect();
			MainForm.mLog.Log(true, failed == null ? "end:" + name : failed);
		}
	}
}

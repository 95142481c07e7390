using System;
using System.Threading;
using System.Windows.Forms;

namespace DesktopCardService
{
	static class Program
	{
		/// <summary>
		/// DesktopCardService.exe &lt;protokół&gt; &lt;id zadania&gt; &lt;wartość&gt;: port lokalny
		/// (signer_local, edo_local, sokrates_local), adres serwera WebSocket (edo) albo treść zadania (koala).
		/// Bez argumentów otwiera okno ustawień.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			if (args.Length == 0)
			{
				Application.Run(new AboutForm());
				return;
			}
			// One or two arguments exit without logging, because the log is named by the task id
			// in args[1].
			if (args.Length < 3)
				return;

			// The log must exist before old logs are pruned and before any protocol constructor
			// writes to it.
			MainForm.mLog = new LogClass(args[1]);
			if (Config.DeleteLogsDays > 0)
				LogClass.DeleteOldLogs(Config.DeleteLogsDays);

			CancellationTokenSource can = new CancellationTokenSource();
			ServerInterface srv = null;
			try
			{
				switch (args[0])
				{
					case SignerProtocolLocal.PROTOCOL_SIGNER_LOCAL: srv = new SignerProtocolLocal(int.Parse(args[2]), args[1], can); break;
					case EdoProtocolLocal.PROTOCOL_EDO_LOCAL: srv = new EdoProtocolLocal(int.Parse(args[2]), args[1], can); break;
					case SokratesProtocolLocal.PROTOCOL_SOKRATES_LOCAL: srv = new SokratesProtocolLocal(int.Parse(args[2]), args[1], can); break;
					case EdoProtocol.PROTOCOL_EDO: srv = new EdoProtocol(args[2], args[1], can); break;
					case NqcertmgrProtocolParam.PROTOCOL_KOALA: srv = new NqcertmgrProtocolParam(args[1], args[2], can); break;
				}
			}
			catch (Exception ex)
			{
				MainForm.mLog.Log(true, "start failed:" + ex.Message);
				return;
			}
			if (srv == null)
			{
				MainForm.mLog.Log(true, "unknown protocol:" + args[0]);
				return;
			}
			new ThreadClass(srv).Run();
		}
	}
}

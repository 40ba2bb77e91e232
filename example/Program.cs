// Does the host's part: loads the plug-in, logs in, opens a new loan and, on its UI thread, sets its fields
// from standard input, one FIELDID=VALUE a line; at the end of the input it closes the loan and exits.
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EllieMae.Encompass.Automation;
using EllieMae.Encompass.BusinessObjects.Loans;
using EllieMae.Encompass.ComponentModel;

namespace Example
{
	class Program
	{
		[STAThread]
		static void Main()
		{
			foreach (Type type in Assembly.Load("MacroExecPlugin").GetTypes())
				if (type.IsDefined(typeof(PluginAttribute), false))
					Activator.CreateInstance(type);

			EncompassApplication.LogIn();
			Loan loan = EncompassApplication.OpenNewLoan();
			SynchronizationContext ui = new WindowsFormsSynchronizationContext();
			new Thread(() =>
			{
				string line;
				while ((line = Console.ReadLine()) != null)
				{
					int equals = line.IndexOf('=');
					if (equals > 0)
						ui.Send(_ => loan.Fields[line.Substring(0, equals)].Value = line.Substring(equals + 1), null);
				}
				ui.Send(_ => { EncompassApplication.CloseLoan(); Application.ExitThread(); }, null);
			}).Start();
			Application.Run();
		}
	}
}

// Does the host's part: loads the plug-in, logs in, opens a new loan and sets its fields from
// standard input, one FIELDID=VALUE a line; at the end of the input it closes the loan.
using System;
using System.Reflection;
using EllieMae.Encompass.Automation;
using EllieMae.Encompass.BusinessObjects.Loans;
using EllieMae.Encompass.ComponentModel;

namespace Example
{
	class Program
	{
		static void Main()
		{
			foreach (Type type in Assembly.Load("MacroExecPlugin").GetTypes())
				if (type.IsDefined(typeof(PluginAttribute), false))
					Activator.CreateInstance(type);

			EncompassApplication.LogIn();
			Loan loan = EncompassApplication.OpenNewLoan();
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				int equals = line.IndexOf('=');
				if (equals > 0)
					loan.Fields[line.Substring(0, equals)].Value = line.Substring(equals + 1);
			}
			EncompassApplication.CloseLoan();
		}
	}
}

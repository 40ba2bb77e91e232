// Stand-in of the host program's SDK: only the members MacroExecPlugin calls, plus the host's part
// (log in, open and close a loan) for the tests and the example. Macros and the log go to standard output.
using System;
using System.Collections.Generic;
using EllieMae.Encompass.BusinessObjects.Loans;

namespace EllieMae.Encompass.ComponentModel
{
	/// <summary>
	/// Logging in, opening a new loan and closing it each raise their matching static event, and
	/// the current loan is set before LoanOpened and cleared after LoanClosing. A field is created
	/// the first time it is read, with case-insensitive IDs, and raises FieldChange only when a set
	/// changes its value, with null counted as empty.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class PluginAttribute : Attribute
	{
	}
}

namespace EllieMae.Encompass.Client
{
	public static class ApplicationLog
	{
		public static void Write(string source, string text)
		{
			Console.WriteLine(source + ": " + text);
		}
	}
}

namespace EllieMae.Encompass.Automation
{
	public static class EncompassApplication
	{
		public static event EventHandler Login;
		public static event EventHandler LoanOpened;
		public static event EventHandler LoanClosing;

		public static Loan CurrentLoan { get; private set; }

		public static void LogIn()
		{
			Login?.Invoke(null, EventArgs.Empty);
		}

		public static Loan OpenNewLoan()
		{
			CurrentLoan = new Loan();
			LoanOpened?.Invoke(null, EventArgs.Empty);
			return CurrentLoan;
		}

		public static void CloseLoan()
		{
			LoanClosing?.Invoke(null, EventArgs.Empty);
			CurrentLoan = null;
		}
	}

	public static class Macro
	{
		public static void ExecAction(string name)
		{
			Console.WriteLine("Macro.ExecAction: " + name);
		}

		public static void ExecSignature(string name)
		{
			Console.WriteLine("Macro.ExecSignature: " + name);
		}
	}
}

namespace EllieMae.Encompass.BusinessObjects.Loans
{
	public delegate void FieldChangeEventHandler(object source, FieldChangeEventArgs e);

	public class FieldChangeEventArgs : EventArgs
	{
		public FieldChangeEventArgs(string fieldId, string newValue)
		{
			FieldID = fieldId;
			NewValue = newValue;
		}

		public string FieldID { get; }
		public string NewValue { get; }
	}

	public class Loan
	{
		public event FieldChangeEventHandler FieldChange;

		public Loan()
		{
			Fields = new LoanFields(this);
		}

		public LoanFields Fields { get; }

		internal void OnFieldChange(Field field)
		{
			FieldChange?.Invoke(this, new FieldChangeEventArgs(field.ID, field.Value));
		}
	}

	public class LoanFields
	{
		private readonly Loan loan;
		private readonly Dictionary<string, Field> fields = new Dictionary<string, Field>(StringComparer.OrdinalIgnoreCase);

		internal LoanFields(Loan loan)
		{
			this.loan = loan;
		}

		public Field this[string id]
		{
			get
			{
				Field field;
				if (!fields.TryGetValue(id, out field))
					fields[id] = field = new Field(loan, id);
				return field;
			}
		}
	}

	public class Field
	{
		private readonly Loan loan;
		private string value = "";

		internal Field(Loan loan, string id)
		{
			this.loan = loan;
			ID = id;
		}

		public string ID { get; }

		public string Value
		{
			get { return value; }
			set
			{
				if (this.value == (value ?? ""))
					return;
				this.value = value ?? "";
				loan.OnFieldChange(this);
			}
		}

		public int ToInt()
		{
			int number;
			return int.TryParse(value, out number) ? number : 0;
		}
	}
}

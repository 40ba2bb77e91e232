/*
 * Tests drive the plug-in through the host's static API. The static constructor creates the
 * plug-in and logs in once. Each test then opens a new loan and sends console output to its own
 * writer, and Dispose closes that loan. A test sets macro fields and counts the matching lines in
 * the captured output. Delayed runs happen only while Pump handles UI messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using EllieMae.Encompass.Automation;
using EllieMae.Encompass.BusinessObjects.Loans;
using Xunit;

namespace MacroExecPlugin.Tests
{
	// One class, so that the tests run one at a time against the host's static events; the plug-in logs in once.
	public class PluginTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets a fresh writer and Runs
		/// counts only that test's output.
		/// </summary>
		private readonly StringWriter output = new StringWriter();
		private Loan loan;

		static PluginTests()
		{
			new EncompassPlugin();
			EncompassApplication.LogIn();
		}

		public PluginTests()
		{
			Console.SetOut(output);
			loan = EncompassApplication.OpenNewLoan();
		}

		public void Dispose()
		{
			EncompassApplication.CloseLoan();
		}

		private void Set(string id, string value)
		{
			loan.Fields[id].Value = value;
		}

		// Does the host's UI thread's work for a while: handles its messages, the plug-in's timer among them.
		private static void Pump(int milliseconds)
		{
			for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(10))
				Application.DoEvents();
		}

		private int Runs(string text = "Macro.Exec")
		{
			// Counts output lines that start with the text. The default matches any Macro.Exec
			// line, so it totals runs of every kind.
			return output.ToString().Split('\n').Count(line => line.StartsWith(text));
		}

		[Fact]
		public void ActionRunsOnceAndClearsTheMacroFields()
		{
			Set("CX.MACRO.ACTION", "Order Credit");
			Assert.Equal(1, Runs("Macro.ExecAction: Order Credit"));
			Assert.Equal(1, Runs());
			Assert.All(new[] { "CX.MACRO.ACTION", "CX.MACRO.SIGNATURE", "CX.MACRO.DELAYMS" },
				id => Assert.Equal("", loan.Fields[id].Value));
		}

		[Fact]
		public void SignatureRunsTheSignatureMacro()
		{
			Set("CX.MACRO.SIGNATURE", "Closer");
			Assert.Equal(1, Runs("Macro.ExecSignature: Closer"));
		}

		[Fact]
		public void DelayedRunComesOnceAfterTheDelayAndOnlyForTheLastTrigger()
		{
			Set("CX.MACRO.DELAYMS", "300");
			Set("CX.MACRO.ACTION", "First");
			Set("CX.MACRO.DELAYMS", "300");
			Set("CX.MACRO.ACTION", "Second");
			Thread.Sleep(1000);
			Assert.Equal(0, Runs()); // the macro waits for the UI thread that set the field
			Pump(1000);
			Assert.Equal(1, Runs());
			Assert.Equal(1, Runs("Macro.ExecAction: Second"));

			Set("CX.MACRO.DELAYMS", "300");
			Set("CX.MACRO.ACTION", "Third");
			Set("CX.MACRO.ACTION", "Now");
			Pump(1000);
			// The total of two is Second from before plus Now, which runs at once, so Third's
			// delayed run is expected never to happen.
			Assert.Equal(2, Runs());
			Assert.Equal(1, Runs("Macro.ExecAction: Now"));
		}

		[Fact]
		public void ClosedLoanIsNoLongerWatchedAndANewOneIs()
		{
			Set("CX.MACRO.DELAYMS", "300");
			Set("CX.MACRO.ACTION", "Pending");
			// The old loan object is still edited after closing, and the test expects no runs from
			// it, not even the pending delayed one.
			EncompassApplication.CloseLoan();
			Set("CX.MACRO.ACTION", "Edit");
			Pump(1000);
			Assert.Equal(0, Runs());

			loan = EncompassApplication.OpenNewLoan();
			Set("CX.MACRO.ACTION", "Watched");
			Assert.Equal(1, Runs());
		}
	}
}

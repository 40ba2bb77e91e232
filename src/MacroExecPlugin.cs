/*
 * Watches the open loan for non-empty writes to the custom fields CX.MACRO.ACTION or
 * CX.MACRO.SIGNATURE and passes the written value to Macro.ExecAction or Macro.ExecSignature,
 * either at once or after a delay taken from CX.MACRO.DELAYMS. EncompassPlugin only constructs the
 * handler, which hooks loan open and close events after login and keeps at most one monitor, for
 * the current loan. The monitor stores the trigger, clears all three fields, then executes
 * directly or through a one-shot Windows Forms timer. Exceptions are logged and shown in a message
 * box instead of being propagated.
 */
using EllieMae.Encompass.Automation;
using EllieMae.Encompass.BusinessObjects.Loans;
using EllieMae.Encompass.ComponentModel;
using EllieMae.Encompass.Client;
using System;
using System.Reflection;
using System.Windows.Forms;

namespace MacroExecPlugin
{
    [Plugin]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class EncompassPlugin
    {
        private EncompassPluginHandler ph = null;

        public EncompassPlugin()
        {
            ph = new EncompassPluginHandler();
        }
    }

    public class EncompassPluginHandler
    {
        private volatile FieldMonitor_MacroExec field_monitor = null;

        public EncompassPluginHandler()
        {
            // Loan events are hooked only once a login has happened.
            EncompassApplication.Login += new EventHandler(EncompassApplication_Login);
        }

        private void EncompassApplication_Login(object sender, EventArgs e)
        {
            EncompassApplication.LoanOpened += new EventHandler(Application_LoanOpened);
            EncompassApplication.LoanClosing += new EventHandler(Application_LoanClosing);
        }

        private void Application_LoanOpened(object sender, EventArgs e)
        {
            StartMonitor();
        }

        private void Application_LoanClosing(object sender, EventArgs e)
        {
            StopMonitor();
        }

        private void StartMonitor()
        {
            lock (this)
            {
                try
                {
                    // Detaching any earlier monitor first means a LoanOpened without a preceding
                    // LoanClosing cannot leave two monitors subscribed; the nested lock on the
                    // same object is re-entrant, so this call does not block.
                    StopMonitor();

                    Loan loan = EncompassApplication.CurrentLoan;
                    // With no loan open, nothing starts and field_monitor stays null.
                    if (loan != null)
                    {
                        Utils2.AddToLog("Start Monitor");
                        field_monitor = new FieldMonitor_MacroExec(loan);
                        field_monitor.Start();
                    }
                }
                catch (Exception ex)
                {
                    Utils2.AddToLog("StartMonitor Exception: " + ex.Message);
                    Utils2.MsgBox_ErrorOK("StartMonitor Exception: " + ex.Message);
                }
            }
        }

        private void StopMonitor()
        {
            lock (this)
            {
                try
                {
                    if (field_monitor != null)
                    {
                        Utils2.AddToLog("Stop Monitor");
                        field_monitor.Stop();
                        // Clearing the reference makes any later StopMonitor call a no-op.
                        field_monitor = null;
                    }
                }
                catch (Exception ex)
                {
                    Utils2.AddToLog("StopMonitor Exception: " + ex.Message);
                    Utils2.MsgBox_ErrorOK("StopMonitor Exception: " + ex.Message);
                }
            }
        }
    }

    public class FieldMonitor_MacroExec
    {
        /// <summary>
        /// LOAN and the trigger fields below are written by the field handler and read later by
        /// ExecuteNow, possibly from the timer tick; each new trigger overwrites them.
        /// </summary>
        private Loan LOAN = null;
        private volatile System.Windows.Forms.Timer timer_delayed_exec = null;
        private string TriggerFieldId = "";
        private string TriggerFieldValue = "";
        private int DelayMilliSec = 0;

        public FieldMonitor_MacroExec(Loan loan)
        {
            LOAN = loan;
        }

        public void Start()
        {
            LOAN.FieldChange += new FieldChangeEventHandler(Loan_FieldChange);
        }

        public void Stop()
        {
            // A new delegate still unsubscribes, because delegate equality compares target and
            // method; stopping the timer also drops any pending delayed execution when the loan
            // closes.
            LOAN.FieldChange -= new FieldChangeEventHandler(Loan_FieldChange);
            StopTimer_DelayedExec();
        }

        private void Loan_FieldChange(object source, FieldChangeEventArgs e)
        {
            try
            {
                String field_id = e.FieldID;
                if (String.Equals(field_id, "CX.MACRO.ACTION", StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(field_id, "CX.MACRO.SIGNATURE", StringComparison.OrdinalIgnoreCase))
                {
                    Utils2.AddToLog("FieldChange Start");
                    // Empty values are skipped, so the clears below, which write empty strings,
                    // never start an execution.
                    if (e.NewValue.Length > 0)
			{
				TriggerFieldId = e.FieldID;
				TriggerFieldValue = e.NewValue;
				DelayMilliSec = LOAN.Fields["CX.MACRO.DELAYMS"].ToInt();
				LOAN.Fields["CX.MACRO.ACTION"].Value = "";
				LOAN.Fields["CX.MACRO.SIGNATURE"].Value = "";
				LOAN.Fields["CX.MACRO.DELAYMS"].Value = "";
				HandleImmediateOrDelayedExec();
			}
                    Utils2.AddToLog("FieldChange End");
                }
            }
            catch (Exception ex)
            {
                Utils2.AddToLog("FieldChange Exception: " + ex.Message);
                Utils2.MsgBox_ErrorOK("FieldChange Exception: " + ex.Message);
            }
        }

        private void HandleImmediateOrDelayedExec()
        {
            Utils2.AddToLog("Exec: Field=" + TriggerFieldId + " Value=" + TriggerFieldValue +
                " DelayMS=" + DelayMilliSec);
            // A DelayMS of 0 or less runs now and cancels any pending delayed run; 1500 schedules
            // a single run after 1.5 seconds.
            if (DelayMilliSec < 1)
            {
                StopTimer_DelayedExec();
                ExecuteNow();
            }
            else
            {
                StartTimer_DelayedExec();
            }
        }

        private void StartTimer_DelayedExec()
        {
            lock (this)
            {
                // Replacing a pending timer means that, of several delayed triggers in a row, only
                // the last runs.
                StopTimer_DelayedExec();

                // A Windows Forms timer raises Tick on the thread that created it, so delayed
                // execution runs on the same UI thread as immediate execution.
                timer_delayed_exec = new System.Windows.Forms.Timer();
                timer_delayed_exec.Interval = DelayMilliSec;
                timer_delayed_exec.Tick += new EventHandler(OnTimer_DelayedExec);
                timer_delayed_exec.Enabled = true;
            }
        }

        private void StopTimer_DelayedExec()
        {
            lock (this)
            {
                if (timer_delayed_exec != null)
                {
                    try
                    {
                        timer_delayed_exec.Enabled = false;
                        timer_delayed_exec.Dispose();
                    }
                    catch
                    {
                        // Errors while disabling or disposing are ignored, so the reference is
                        // still cleared below.
                        ;
                    }
                    timer_delayed_exec = null;
                }
            }
        }

        private void OnTimer_DelayedExec(object sender, EventArgs e)
        {
            lock (this)
            {
                try
                {
                    // Stopping before executing makes the timer fire only once.
                    StopTimer_DelayedExec();
                    ExecuteNow();
                }
                catch (Exception ex)
                {
                    Utils2.AddToLog("DelayedTimer Exception: " + ex.Message);
                    Utils2.MsgBox_ErrorOK("DelayedTimer Exception: " + ex.Message);
                }
            }
        }

        private void ExecuteNow()
        {
            // The branch is chosen by substring of the stored field id; for example,
            // "CX.MACRO.SIGNATURE" contains SIGNATURE but not ACTION.
            if (TriggerFieldId.IndexOf("ACTION", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Utils2.AddToLog("Exec Action: " + TriggerFieldValue);
                Macro.ExecAction(TriggerFieldValue);
            }
            else if (TriggerFieldId.IndexOf("SIGNATURE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Utils2.AddToLog("Exec Signature: " + TriggerFieldValue);
                Macro.ExecSignature(TriggerFieldValue);
            }
            else
            {
                throw new Exception("Unexpected Exec field: " + TriggerFieldId);
            }
        }
    }

    class Utils2
    {
        public static void MsgBox_ErrorOK(String s)
        {
            // Every message is prefixed with the plugin name so the dialog's source is clear.
            MessageBox.Show("MacroExecPlugin - " + s, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        public static void AddToLog(String s)
        {
            // Entries go to the Encompass application log under the plugin's name.
            ApplicationLog.Write("MacroExecPlugin", s);
        }
    }
}

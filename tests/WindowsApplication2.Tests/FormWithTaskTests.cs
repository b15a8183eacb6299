/*
 * Tests the FormWithTask window by queuing each check to one long-lived form thread, which creates
 * and shows a new form, runs the check, disposes the form and hands any exception back to the
 * waiting test thread. One test checks the initial title, button text and progress range. The
 * other clicks the start button and pumps messages until the text box reports completion, then
 * checks the progress seen, the button state and the reset bar.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Demo.Tests
{
    public class FormWithTaskTests
    {
        // All forms live on one thread with a Windows Forms context, as under Application.Run in the program:
        // Mono's WindowsFormsSynchronizationContext sends the BackgroundWorker's reports to the first thread that used it.
        static readonly BlockingCollection<Action> formThreadWork = new BlockingCollection<Action>();

        /// <summary>
        /// Runs once per test class and starts the single thread that drains the queue, so queued
        /// checks run one at a time in order.
        /// </summary>
        static FormWithTaskTests()
        {
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var work in formThreadWork.GetConsumingEnumerable())
                    work();
            });
            // Nothing calls CompleteAdding, so the consuming loop never ends; as a background
            // thread it still lets the test process exit.
            thread.IsBackground = true;
            // Windows Forms needs a single-threaded apartment, and the state must be set before
            // Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Blocks the test thread until check has run; any exception from building, showing or
        /// checking the form is rethrown here, wrapped, so the test fails.
        /// </summary>
        static void OnFormThread(Action<FormWithTask> check)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                formThreadWork.Add(() =>
                {
                    try
                    {
                        using (var form = new FormWithTask())
                        {
                            form.Show();
                            check(form);
                        }
                    }
                    catch (Exception e)
                    {
                        // The test thread reads this only after done.Wait returns, which orders
                        // the write before the read.
                        failure = e;
                    }
                    // Set after the catch so the test thread is released whether or not the check
                    // threw.
                    done.Set();
                });
                done.Wait();
            }
            if (failure != null)
                throw new Exception("on the form's thread", failure);
        }

        static ToolStripProgressBar ProgressBar(Form form)
        {
            // A missing control name yields null and then a NullReferenceException; a wrong
            // control type gives an InvalidCastException.
            return (ToolStripProgressBar)((StatusStrip)form.Controls["statusStrip1"]).Items["toolStripProgressBar1"];
        }

        [Fact]
        public void WindowOpensWithItsTitleAndProgressRange()
        {
            OnFormThread(form =>
            {
                Assert.Equal("BackgroundWorker", form.Text);
                Assert.Equal("Start Task", form.Controls["button1"].Text);
                Assert.Equal(0, ProgressBar(form).Minimum);
                Assert.Equal(100, ProgressBar(form).Maximum);
            });
        }

        [Fact]
        public void StartTaskRunsTheBackgroundTaskToTheEnd()
        {
            OnFormThread(form =>
            {
                var button = form.Controls["button1"];
                var textBox = form.Controls["textBox1"];
                var progressBar = ProgressBar(form);

                ((Button)button).PerformClick();
                Assert.False(button.Enabled);

                bool started = false;
                int highest = 0;
                var deadline = DateTime.Now.AddMinutes(1);
                // This check occupies the form thread, so the loop must pump messages itself for
                // the worker's reports to arrive; it gives up after one minute.
                while (textBox.Text != "finished task" && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    // The starting text can be replaced within a few passes, so it is sampled on
                    // every pass.
                    started |= textBox.Text == "starting background task";
                    // The bar is expected back at 0 after completion, so only the highest sampled
                    // value can show that 100 was reached.
                    highest = Math.Max(highest, progressBar.Value);
                    Thread.Sleep(10);
                }

                Assert.True(started);
                Assert.Equal("finished task", textBox.Text);
                Assert.Equal(100, highest);
                Assert.True(button.Enabled);
                Assert.Equal(0, progressBar.Value);
            });
        }
    }
}

/*
 * A Windows Forms window runs a simulated long task on a BackgroundWorker while a status-bar
 * progress bar tracks it. Clicking the button disables it and starts the worker, which sleeps
 * through 100 steps and reports a percentage after each one. Text updates and re-enabling the
 * button go through two custom events whose handlers are attached in the constructor and run on
 * the UI thread through Form.Invoke. When the worker finishes, the form shows a message,
 * re-enables the button and resets the bar to zero.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Demo
{
   public class FormWithTask : Form
    {
        public FormWithTask()
        {
            components = null;
            // The anonymous method reads button1 only when it is called, so creating it before
            // InitializeComponent assigns button1 is fine.
            ButtonEnabler enabler = delegate()
            {
               button1.Enabled = true;
            };

            InitializeComponent();

            textInserter += new TextInserter(putText);
            buttonEnabler += enabler;
        }

        [NonSerialized()] private TextInserter m_textInserter;

        public event TextInserter textInserter
        {
            // This is a lock-free add: it combines the handler with the current list, and
            // CompareExchange stores the result only if the field still holds that list. If
            // another thread changed the field in between, the loop retries with the newer list,
            // so no concurrent subscriber is lost.
            add
            {
                TextInserter d;
                TextInserter e;
                d = m_textInserter;
                do
                {
                    e = d;
                    TextInserter f = (TextInserter)Delegate.Combine(e, value);
                    d = System.Threading.Interlocked.CompareExchange(ref m_textInserter, f, e);
                } while (!System.Object.ReferenceEquals(d, e));
            }
            // This uses the same compare-and-swap retry as add; Delegate.Remove yields null once
            // the last handler is gone.
            remove
            {
                TextInserter d;
                TextInserter e;
                d = m_textInserter;
                do
                {
                    e = d;
                    TextInserter f = (TextInserter)Delegate.Remove(e, value);
                    d = System.Threading.Interlocked.CompareExchange(ref m_textInserter, f, e);
                } while (!System.Object.ReferenceEquals(d, e));
            }
        }

        [NonSerialized()] private ButtonEnabler m_buttonEnabler;

        public event ButtonEnabler buttonEnabler
        {
            // This uses the same compare-and-swap pattern as the textInserter accessors.
            add
            {
                ButtonEnabler d;
                ButtonEnabler e;
                d = m_buttonEnabler;
                do
                {
                    e = d;
                    ButtonEnabler f = (ButtonEnabler)Delegate.Combine(e, value);
                    d = System.Threading.Interlocked.CompareExchange(ref m_buttonEnabler, f, e);
                } while (!System.Object.ReferenceEquals(d, e));
            }
            remove
            {
                ButtonEnabler d;
                ButtonEnabler e;
                d = m_buttonEnabler;
                do
                {
                    e = d;
                    ButtonEnabler f = (ButtonEnabler)Delegate.Remove(e, value);
                    d = System.Threading.Interlocked.CompareExchange(ref m_buttonEnabler, f, e);
                } while (!System.Object.ReferenceEquals(d, e));
            }
        }
        public delegate void TextInserter(string text);

        public delegate void ButtonEnabler();

        private void putText(string text)
        {
            textBox1.Text = text;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Disabling the button blocks a second RunWorkerAsync while the worker is busy, which
            // would throw InvalidOperationException.
            button1.Enabled = false;
            backgroundWorker1.RunWorkerAsync();
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // DoWork runs on a pool thread, so the text update is marshalled to the UI thread, and
            // this call blocks until it finishes.
            this.Invoke(m_textInserter, "starting background task");
            for (int i = 0; i < 100; i++)
            {
                // simulate some work 
                System.Threading.Thread.Sleep(50);
                // The expression equals i + 1 (for example, i = 49 gives 50), so values run from 1
                // to 100. ReportProgress works only because WorkerReportsProgress is set in
                // InitializeComponent.
                backgroundWorker1.ReportProgress(100 * (i + 1) / 100);
            }

            System.Threading.Thread.Sleep(100);
            backgroundWorker1.ReportProgress(100);
        }

        private void FormWithTask_Load(object sender, EventArgs e)
        {
            this.Text = "BackgroundWorker";
            // This range matches the 1 to 100 percentages the worker reports.
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Maximum = 100;
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            toolStripProgressBar1.Value = e.ProgressPercentage;
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This already runs on the UI thread, so Invoke calls the handlers directly.
            this.Invoke(m_textInserter, "finished task");
            this.Invoke(m_buttonEnabler);
            // The bar is reset so the next run starts from empty.
            toolStripProgressBar1.Value = 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                backgroundWorker1.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            button1 = new Button();
            backgroundWorker1 = new BackgroundWorker();
            textBox1 = new TextBox();
            statusStrip1 = new StatusStrip();
            toolStripProgressBar1 = new ToolStripProgressBar();
            statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // button1
            // 
            button1.Font = new Font("Tahoma", 10.0f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            button1.Location = new Point(92, 95);
            button1.Name = "button1";
            button1.Size = new Size(106, 27);
            button1.TabIndex = 0;
            button1.Text = "Start Task";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // backgroundWorker1
            // 
            backgroundWorker1.WorkerReportsProgress = true;
            backgroundWorker1.DoWork += backgroundWorker1_DoWork;
            backgroundWorker1.RunWorkerCompleted += backgroundWorker1_RunWorkerCompleted;
            backgroundWorker1.ProgressChanged += backgroundWorker1_ProgressChanged;
            // 
            // textBox1
            // 
            textBox1.Font = new Font("Tahoma", 12.0f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            textBox1.Location = new Point(43, 50);
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(206, 27);
            textBox1.TabIndex = 1;
            textBox1.TextAlign = HorizontalAlignment.Center;
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new ToolStripItem[] { toolStripProgressBar1 });
            statusStrip1.Location = new Point(0, 240);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(292, 22);
            statusStrip1.TabIndex = 2;
            statusStrip1.Text = "statusStrip1";
            // 
            // toolStripProgressBar1
            // 
            toolStripProgressBar1.Name = "toolStripProgressBar1";
            toolStripProgressBar1.Padding = new Padding(0, 0, 25, 0);
            toolStripProgressBar1.Size = new Size(125, 16);
            // 
            // FormWithTask
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6.0f, 13.0f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(292, 262);
            Controls.Add(statusStrip1);
            Controls.Add(textBox1);
            Controls.Add(button1);
            Name = "FormWithTask";
            Text = "Form1";
            Load += FormWithTask_Load;
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Button button1;
        private BackgroundWorker backgroundWorker1;
        private TextBox textBox1;
        private StatusStrip statusStrip1;
        private ToolStripProgressBar toolStripProgressBar1;
        private System.ComponentModel.IContainer components;
    }
}

/*
 * Shows a file name over a progress bar while other code copies a file. Callers report progress by
 * adding byte counts with UpdateBytesProcessed against the total in BytesProcessing. They ask for
 * a close through Close, which only sets a flag. A 50 ms timer, started in OnLoad and stopped in
 * OnFormClosed, turns those values into a percentage and carries out the close on the window's own
 * thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelteVio
{
    // Shown with ShowDialog while a BackgroundWorker copies a file; the worker's calls only set fields,
    // which the window's own thread reads at each tick of its timer.
    public class ProgressWindow : Form
    {
        private ProgressBar _progressBar = new ProgressBar();
        private Timer _timer = new Timer();
        /// <summary>
        /// The expected total; while it stays 0 the bar is never moved, which also keeps the tick
        /// from dividing by zero.
        /// </summary>
        private decimal _bytesProcessing = 0;
        private decimal _bytesProcessed = 0;
        private volatile bool _closeRequested = false;
        private volatile bool _closed = false;

        public decimal BytesProcessing
        {
            get { return _bytesProcessing; }
            set { _bytesProcessing = value; }
        }

        public bool ProgressDisposed
        {
            // True once OnFormClosed has run or the form is disposed, so a caller can tell the
            // window is gone and stop reporting to it.
            get { return _closed || IsDisposed; }
        }

        public ProgressWindow(string fileName)
        {
            Label label = new Label();
            label.Text = fileName;
            label.Dock = DockStyle.Top;
            _progressBar.Dock = DockStyle.Bottom;
            Controls.Add(label);
            Controls.Add(_progressBar);

            Text = "Processing";
            ClientSize = new Size(400, 60);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            _timer.Interval = 50;
            _timer.Tick += new EventHandler(timer_Tick);
        }

        public void UpdateBytesProcessed(decimal bytes)
        {
            // Each call adds one chunk's size, so callers pass the bytes just done, not a running
            // total.
            _bytesProcessed += bytes;
        }

        // A close asked for before the window is on screen is done at its first tick.
        public new void Close()
        {
            // Being declared with new, this only hides Form.Close: a call made through a Form or
            // Control reference still closes the window at once.
            _closeRequested = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            _closed = true;
            base.OnFormClosed(e);
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (_bytesProcessing > 0)
            {
                // For example, 600000 of 1200000 bytes gives 50; Math.Min caps the value at 100,
                // since a ProgressBar with its default Maximum of 100 throws on anything larger.
                _progressBar.Value = (int)Math.Min(100, _bytesProcessed * 100 / _bytesProcessing);
            }

            if (_closeRequested)
            {
                // base is needed because this class's own Close only sets the flag.
                base.Close();
            }
        }
    }
}

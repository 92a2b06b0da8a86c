using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AutoSync.Views
{
    /// <summary>
    /// Runs a background worker while showing its progress, and closes itself when the worker
    /// completes.
    /// </summary>
    public partial class ProgressForm : Form
    {
        private readonly BackgroundWorker worker;
        private object workerArgument;

        public ProgressForm(string title, BackgroundWorker worker, bool cancellable)
        {
            InitializeComponent();
            this.Text = title;
            this.taskLabel.Text = title;
            this.worker = worker;

            // The Cancel button only shows for a worker that can honour it; without it the form
            // ends just below the progress bar.
            if (!cancellable || !worker.WorkerSupportsCancellation)
            {
                this.cancelButton.Visible = false;
                this.ClientSize = new Size(this.ClientSize.Width, this.cancelButton.Top);
            }

            // Subscribed here, before any caller adds its own completion handler, so this form is
            // closing by the time the caller's handler runs.
            this.worker.ProgressChanged += worker_ProgressChanged;
            this.worker.RunWorkerCompleted += worker_RunWorkerCompleted;
        }

        /// <summary>
        /// Shows the form modally and starts the worker with the given argument (the worker reads
        /// it as e.Argument).
        /// </summary>
        public DialogResult ShowDialog(object workerArgument)
        {
            this.workerArgument = workerArgument;
            return ShowDialog();
        }

        /// <summary>An owner window is the owner, not the worker's argument.</summary>
        public new DialogResult ShowDialog(IWin32Window owner)
        {
            return base.ShowDialog(owner);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this.worker.RunWorkerAsync(this.workerArgument);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The same worker is shown again by later forms, so this one stops listening.
            this.worker.ProgressChanged -= worker_ProgressChanged;
            this.worker.RunWorkerCompleted -= worker_RunWorkerCompleted;
            base.OnFormClosed(e);
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.progressBar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            this.percentageLabel.Text = this.progressBar.Value + "%";

            // A report without a task keeps the last task shown.
            var progress = e.UserState as IProgress;
            if (progress != null && progress.Task != null)
            {
                this.taskLabel.Text = progress.Task;
            }
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.worker.CancelAsync();
            this.cancelButton.Enabled = false;
        }
    }
}

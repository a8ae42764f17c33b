using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Threading;

namespace StreamOverlay
{
	public partial class UpdateProgress : Window
	{
		public UpdateProgress()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Result returned from UpdateProgress.Execute()
		/// </summary>
		public class ProgressDialogResult
		{
			/// <summary>
			/// Result of the background operation
			/// </summary>
			public object Result { get; private set; }
			/// <summary>
			/// Did the background operation get cancelled?
			/// </summary>
			public bool Cancelled { get; private set; }
			/// <summary>
			/// If the background operation throw an exception, this is the exception object. Null if no exception was thrown.
			/// </summary>
			public Exception Error { get; private set; }
			/// <summary>
			/// Did the background operation throw an exception?
			/// </summary>
			public bool OperationFailed { get { return Error != null; } }

			/// <summary>
			/// Exactly one of Cancelled, Error or Result is set, and cancellation wins over an
			/// error; Result is not read after an error because RunWorkerCompletedEventArgs.Result
			/// throws then.
			/// </summary>
			public ProgressDialogResult(RunWorkerCompletedEventArgs e)
			{
				if (e.Cancelled)
				{
					Cancelled = true;
				}
				else if (e.Error != null)
				{
					Error = e.Error;
				}
				else
				{
					Result = e.Result;
				}
			}
		}
		/// <summary>
		/// A new worker is made per Execute call; each dialog runs one operation, since a closed
		/// Window cannot be shown again.
		/// </summary>
		BackgroundWorker _worker = null;

		/// <summary>
		/// Execute the operation on a background worker while showing this dialog.
		/// </summary>
		/// <param name="operation">Operation to perform. Supported types are: Action, Action&lt;BackgroundWorker>, Action&lt;BackgroundWorker, DoWorkEventArgs>, Func&lt;object>, Func&lt;BackgroundWorker, object>,  Func&lt;BackgroundWorker, DoWorkEventArgs, object></param>
		/// <returns>The result of the operation</returns>
		internal ProgressDialogResult Execute(object operation)
		{
			if (operation == null)
			{
				throw new ArgumentNullException("operation");
			}
			ProgressDialogResult result = null;

			_worker = new BackgroundWorker() { WorkerReportsProgress = true };
			_worker.DoWork += (s, e) =>
			{
				// Dispatches on the runtime delegate type; any exception here, including the
				// unsupported-type one, reaches the caller as Error in the result rather than
				// being thrown.
				if (operation is Action)
				{
					(operation as Action)();
				}
				else if (operation is Action<BackgroundWorker>)
				{
					(operation as Action<BackgroundWorker>)(s as BackgroundWorker);
				}
				else if (operation is Action<BackgroundWorker, DoWorkEventArgs>)
				{
					(operation as Action<BackgroundWorker, DoWorkEventArgs>)(s as BackgroundWorker, e);
				}
				else if (operation is Func<object>)
				{
					e.Result = (operation as Func<object>)();
				}
				else if (operation is Func<BackgroundWorker, object>)
				{
					e.Result = (operation as Func<BackgroundWorker, object>)(s as BackgroundWorker);
				}
				else if (operation is Func<BackgroundWorker, DoWorkEventArgs, object>)
				{
					e.Result = (operation as Func<BackgroundWorker, DoWorkEventArgs, object>)(s as BackgroundWorker, e);
				}
				else
				{
					throw new InvalidOperationException("Operation type is not supoorted");
				}
			};

			// Runs on the UI thread; result is assigned before the close is queued, so it is set
			// by the time ShowDialog returns.
			_worker.RunWorkerCompleted += (s, e) =>
			{
				result = new ProgressDialogResult(e);
				this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback((a) =>
				{
					this.Close();
				}), null);
			};

			_worker.ProgressChanged += (s, e) =>
			{
				// Progress that arrives once cancellation is requested is dropped.
				if (!_worker.CancellationPending)
				{
					// A null UserState clears the text, replacing the label set in
					// ExecuteInternal.
					_CurrentFile.Content = (e.UserState as string) ?? string.Empty;
					_ProgressBar.Value = e.ProgressPercentage;
				}
			};

			// The worker starts before ShowDialog; its progress and completion are posted to the
			// UI thread and run inside the dialog's message loop, so a worker that finishes early
			// still closes the dialog.
			_worker.RunWorkerAsync();
			this.ShowDialog();
			return result;
		}

		/// <summary>
		/// Execute the specified operation while displaying a progress dialog.
		/// </summary>
		/// <param name="owner">The dialog owner</param>
		/// <param name="label">The text to display in the progress dialog</param>
		/// <param name="operation">The operation to execute</param>
		/// <returns>A ProgressDialogResult describing the result of the operation</returns>
		internal static ProgressDialogResult Execute(Window owner, string label, Action operation)
		{
			return ExecuteInternal(owner, label, operation);
		}
		/// <summary>
		/// Execute the specified operation while displaying a progress dialog.
		/// </summary>
		/// <param name="owner">The dialog owner</param>
		/// <param name="label">The text to display in the progress dialog</param>
		/// <param name="operation">The operation to execute</param>
		/// <returns>A ProgressDialogResult describing the result of the operation</returns>
		internal static ProgressDialogResult Execute(Window owner, string label, Action<BackgroundWorker> operation)
		{
			return ExecuteInternal(owner, label, operation);
		}
		/// <summary>
		/// Execute the specified operation while displaying a progress dialog.
		/// </summary>
		/// <param name="owner">The dialog owner</param>
		/// <param name="label">The text to display in the progress dialog</param>
		/// <param name="operation">The operation to execute</param>
		/// <returns>A ProgressDialogResult describing the result of the operation</returns>
		internal static ProgressDialogResult Execute(Window owner, string label, Action<BackgroundWorker, DoWorkEventArgs> operation)
		{
			return ExecuteInternal(owner, label, operation);
		}
		/// <summary>
		/// Execute the specified operation while displaying a progress dialog.
		/// </summary>
		/// <param name="owner">The dialog owner</param>
		/// <param name="label">The text to display in the progress dialog</param>
		/// <param name="operationWithResult">The operation to execute</param>
		/// <returns>A ProgressDialogResult describing the result of the operation</returns>
		internal static ProgressDialogResult Execute(Window owner, string label, Func<object> operationWithResult)
		{
			return ExecuteInternal(owner, label, operationWithResult);
		}
		/// <summary>
		/// Execute the specified operation while displaying a progress dialog.
		/// </summary>
		/// <param name="owner">The dialog owner</param>
		/// <param name="label">The text to display in the progress dialog</param>
		/// <param name="operationWithResult">The operation to execute</param>
		/// <returns>A ProgressDialogResult describing the result of the operation</returns>
		internal static ProgressDialogResult Execute(Window owner, string label, Func<BackgroundWorker, object> operationWithResult)
		{
			return ExecuteInternal(owner, label, operationWithResult);
		}
		/// <summary>
		/// Execute the specified operation while displaying a progress dialog.
		/// </summary>
		/// <param name="owner">The dialog owner</param>
		/// <param name="label">The text to display in the progress dialog</param>
		/// <param name="operationWithResult">The operation to execute</param>
		/// <returns>A ProgressDialogResult describing the result of the operation</returns>
		internal static ProgressDialogResult Execute(Window owner, string label, Func<BackgroundWorker, DoWorkEventArgs, object> operationWithResult)
		{
			return ExecuteInternal(owner, label, operationWithResult);
		}

		/// <summary>
		/// Report progress to the dialog. Must be called on the background thread and
		/// worker.WorkerReportsProgress must be true.
		/// </summary>
		/// <param name="worker">The background worker</param>
		/// <param name="message">Option message</param>
		internal static void Report(BackgroundWorker worker, string message)
		{
			// Reports are dropped silently when WorkerReportsProgress is false; Execute always
			// sets it true.
			if (worker.WorkerReportsProgress)
				worker.ReportProgress(0, message);
		}
		/// <summary>
		/// Report progress to the dialog. Must be called on the background thread and
		/// worker.WorkerReportsProgress must be true.
		/// </summary>
		/// <param name="worker">The background worker</param>
		/// <param name="format">Message format string</param>
		/// <param name="arg">Format arguments</param>
		internal static void Report(BackgroundWorker worker, string format, params object[] arg)
		{
			// string.Format runs on the worker thread, so a bad format ends the operation as
			// failed.
			if (worker.WorkerReportsProgress)
				worker.ReportProgress(0, string.Format(format, arg));
		}
		/// <summary>
		/// Report progress to the dialog. Must be called on the background thread and
		/// worker.WorkerReportsProgress must be true.
		/// </summary>
		/// <param name="worker">The background worker</param>
		/// <param name="percentProgress">Progress (0-100) to report</param>
		/// <param name="message">Option message</param>
		internal static void Report(BackgroundWorker worker, int percentProgress, string message)
		{
			if (worker.WorkerReportsProgress)
				worker.ReportProgress(percentProgress, message);
		}
		/// <summary>
		/// Report progress to the dialog. Must be called on the background thread and
		/// worker.WorkerReportsProgress must be true.
		/// </summary>
		/// <param name="worker">The background worker</param>
		/// <param name="percentProgress">Progress (0-100) to report</param>
		/// <param name="format">Message format string</param>
		/// <param name="arg">Format arguments</param>
		internal static void Report(BackgroundWorker worker, int percentProgress, string format, params object[] arg)
		{
			if (worker.WorkerReportsProgress)
				worker.ReportProgress(percentProgress, string.Format(format, arg));
		}

		/// <summary>
		/// A null or empty label keeps the default text; the label shares its control with the file
		/// name, so the first report overwrites it.
		/// </summary>
		internal static ProgressDialogResult ExecuteInternal(Window owner, string label, object operation)
		{
			var pw = new UpdateProgress();
			// A null owner leaves the dialog unowned, as at startup, before any main window
			// exists.
			pw.Owner = owner;
			if (!string.IsNullOrEmpty(label))
			{
				pw._CurrentFile.Content = label;
			}

			return pw.Execute(operation);
		}
	}
}

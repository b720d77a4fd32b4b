// Stand-in for UnityEngine.Windows.Speech dictation: while running, each `say TEXT` of the input script is a result.
using System;
using System.Collections.Generic;

namespace UnityEngine.Windows.Speech
{
	/// <summary>
	/// Started recognizers join a static list polled before each update; Stop removes one and
	/// raises DictationComplete, and a host reset empties the list.
	/// </summary>
	public enum ConfidenceLevel
	{
		High = 0,
		Medium = 1,
		Low = 2,
		Rejected = 3
	}

	public enum DictationCompletionCause
	{
		Complete = 0,
		AudioQualityFailure = 1,
		Canceled = 2,
		TimeoutExceeded = 3,
		PauseLimitExceeded = 4,
		NetworkFailure = 5,
		MicrophoneUnavailable = 6,
		UnknownError = 7
	}

	public enum SpeechSystemStatus
	{
		Stopped = 0,
		Running = 1,
		Failed = 2
	}

	public sealed class DictationRecognizer : IDisposable
	{
		public delegate void DictationHypothesisDelegate(string text);
		public delegate void DictationResultDelegate(string text, ConfidenceLevel confidence);
		public delegate void DictationCompletedDelegate(DictationCompletionCause cause);
		public delegate void DictationErrorHandler(string error, int hresult);

		static readonly List<DictationRecognizer> running = new List<DictationRecognizer>();

		static DictationRecognizer()
		{
			Host.PreUpdate += Poll;
			Host.Resetting += () => running.Clear();
		}

		/// <summary>
		/// Never raised in this stub, unlike Unity, which raises it with partial text before
		/// results.
		/// </summary>
		public event DictationHypothesisDelegate DictationHypothesis;
		public event DictationResultDelegate DictationResult;
		public event DictationCompletedDelegate DictationComplete;
		public event DictationErrorHandler DictationError;

		public SpeechSystemStatus Status { get; private set; } = SpeechSystemStatus.Stopped;
		bool disposed;

		public void Start()
		{
			if (disposed)
				throw new ObjectDisposedException(nameof(DictationRecognizer));
			if (Status == SpeechSystemStatus.Running)
				return;
			Status = SpeechSystemStatus.Running;
			running.Add(this);
		}

		/// <summary>Stops listening; the session ends with DictationComplete(Complete).</summary>
		public void Stop()
		{
			if (Status != SpeechSystemStatus.Running)
				return;
			Status = SpeechSystemStatus.Stopped;
			running.Remove(this);
			DictationComplete?.Invoke(DictationCompletionCause.Complete);
		}

		public void Dispose()
		{
			Stop();
			disposed = true;
		}

		/// <summary>Each queued `say` line goes, as one result of high confidence, to the recognizers that are running.</summary>
		static void Poll()
		{
			if (running.Count == 0)
				return;
			string text;
			while ((text = Host.TakeQueued("say")) != null)
				foreach (var r in running.ToArray())
					if (r.Status == SpeechSystemStatus.Running)
						r.DictationResult?.Invoke(text, ConfidenceLevel.High);
		}
	}
}

using System;

namespace SybeTix.Services.CloudSaves;

/// <summary>
/// Decides what a just-exited game's cloud-save state is worth saying, and when to stop listening.
///
/// <para>
/// A sync may start some time after the exit, so the flow waits up to <see cref="WaitForStart"/> for one to
/// begin, and watches for at most <see cref="WatchFor"/> in total. A conflict ends the flow at once.
/// </para>
/// </summary>
public sealed class CloudSaveExitFlow
{
	public static readonly TimeSpan WaitForStart = TimeSpan.FromSeconds(30);
	public static readonly TimeSpan WatchFor = TimeSpan.FromMinutes(30);

	private readonly DateTime _exitAt;
	private Phase _phase = Phase.Waiting;

	public CloudSaveExitFlow(DateTime exitAt) => _exitAt = exitAt;

	public bool Finished => _phase == Phase.Done;

	/// <summary>
	/// The toast to present now for status <paramref name="s"/> at time <paramref name="now"/>, or
	/// <see cref="CloudSaveToast.None"/> when nothing new is worth saying.
	/// </summary>
	public CloudSaveToast Next(CloudSaveStatus s, DateTime now)
	{
		if (_phase == Phase.Done) return CloudSaveToast.None;

		// Checked before every phase, so even a pending or syncing toast already shown ends
		// silently after 30 minutes.
		if (now - _exitAt > WatchFor) { _phase = Phase.Done; return CloudSaveToast.None; }

		switch (_phase)
		{
			case Phase.Waiting:
				switch (s.State)
				{
					case CloudSaveState.Syncing: _phase = Phase.SyncingShown; return CloudSaveToast.Syncing;
					case CloudSaveState.Pending: _phase = Phase.PendingShown; return CloudSaveToast.Pending;
					case CloudSaveState.Conflict: _phase = Phase.Done; return CloudSaveToast.Conflict;
					case CloudSaveState.Synced:
						// Only worth saying when an upload was actually observed.
						_phase = Phase.Done;
						// A Synced status with no observed upload ends the flow without a toast.
						return s.UploadObserved ? CloudSaveToast.Synced : CloudSaveToast.None;
					default:
						// Only the Waiting phase gives up after 30 seconds; once a sync or pending
						// toast was shown the flow waits up to the full watch time.
						if (now - _exitAt > WaitForStart) _phase = Phase.Done;
						return CloudSaveToast.None;
				}
			case Phase.SyncingShown:
				switch (s.State)
				{
					case CloudSaveState.Synced: _phase = Phase.Done; return CloudSaveToast.Synced;
					case CloudSaveState.Pending: _phase = Phase.PendingShown; return CloudSaveToast.Pending;
					case CloudSaveState.Conflict: _phase = Phase.Done; return CloudSaveToast.Conflict;
					// A Syncing status repeated here says nothing new, so no toast is repeated.
					default: return CloudSaveToast.None;
				}
			case Phase.PendingShown:
				switch (s.State)
				{
					case CloudSaveState.Synced: _phase = Phase.Done; return CloudSaveToast.Synced;
					case CloudSaveState.Conflict: _phase = Phase.Done; return CloudSaveToast.Conflict;
					default: return CloudSaveToast.None;
				}
		}

		return CloudSaveToast.None;
	}

	private enum Phase
	{
		Waiting,
		SyncingShown,
		PendingShown,
		Done,
	}
}

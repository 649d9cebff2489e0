/// <summary>
/// Holds one update check result for display: the base build, current and latest versions, download
/// size and whether an update exists. Only HasRetainedDownload can change after construction, and
/// only from within the assembly.
/// </summary>
internal sealed class PatchStatus {
	public string Base {
		get;
		private set;
	}

	public string Current {
		get;
		private set;
	}

	public string Latest {
		get;
		private set;
	}

	public long DownloadBytes {
		get;
		private set;
	}

	public bool UpdateAvailable {
		get;
		private set;
	}

	public bool HasRetainedDownload {
		get;
		internal set;
	}

	public PatchStatus(string build, string current, string latest, long downloadBytes, bool available) {
		Base = build;
		Current = current;
		Latest = latest;
		DownloadBytes = downloadBytes;
		UpdateAvailable = available;
	}
}

/// <summary>
/// Holds one progress snapshot for display: bytes received out of a total, a message, and a
/// download speed. The speed is forced to zero whenever IsDownloading is false, which the short
/// constructor always sets.
/// </summary>
internal sealed class PatchProgress {
	public long Received {
		get;
		private set;
	}
	public long Total {
		get;
		private set;
	}
	public string Message {
		get;
		private set;
	}
	public bool IsDownloading {
		get;
		private set;
	}
	public double BytesPerSecond {
		get;
		private set;
	}

	public PatchProgress(long received, long total, string message)
	: this(received, total, message, false, 0) {}

	public PatchProgress(long received, long total, string message, bool isDownloading, double bytesPerSecond) {
		Received = received;
		Total = total;
		Message = message;
		IsDownloading = isDownloading;
		BytesPerSecond = isDownloading ? bytesPerSecond : 0;
	}
}

/// <summary>
/// Labels where news content came from: live, cached or bundled.
/// </summary>
enum NewsSource { Live, Cached, Bundled }

namespace Elvilin.Core.Download;

/// <summary>Restoring tasks at start: Total to restore, Completed so far (Total 0 while the engine starts).</summary>
public sealed record DownloadPreparationState(bool IsPreparing, int Total, int Completed);

namespace Valnetec.Core.Models;

/// <summary>
/// Progress of a system scan, shaped like ActionProgress: stages completed of the total and the
/// current stage's text.
/// </summary>
public sealed record ScanProgress(int Completed, int Total, string Message);

/// <summary>
/// Delegate for handlers that receive a LandeDex.LogEventArgs log event.
/// </summary>
internal delegate void LogHandler(LandeDex.LogEventArgs e);

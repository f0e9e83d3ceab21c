/// <summary>
/// Callback that receives a single exception and returns nothing.
/// </summary>
internal delegate void ErrorCallback(System.Exception e);

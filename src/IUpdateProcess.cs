namespace FenvaRa.Native;

internal interface IUpdateProcess : IDisposable
{
    int Id { get; }
    string Name { get; }
    string ExecutablePath { get; }
    bool HasExited { get; }

    /// <summary>
    /// Asks the process to close rather than killing it at once.
    /// </summary>
    bool RequestClose();
}

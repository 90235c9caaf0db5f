namespace FenvaRa.Native;

internal interface IUpdateProcess : IDisposable
{
    int Id { get; }
    string Name { get; }
    string ExecutablePath { get; }
    bool HasExited { get; }

    /// <summary>
    /// Solicita encerramento sem matar imediatamente.
    /// </summary>
    bool RequestClose();
}

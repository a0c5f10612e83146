namespace MidiControl
{
    /// <summary>The application as the windows and the setlist player reach it (FormAxeFxMain).</summary>
    public interface IAxeFxHost
    {
        AxeFxLink Link { get; }
        SetlistLibrary Setlists { get; }
    }
}

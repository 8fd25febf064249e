// Stand-in for the Windows event log read through System.Diagnostics.Eventing.Reader: each log is a
// file, named as the log, in the folder the setting DRANENIX_EVENTLOG_DIR names, holding one event a
// line as tab-separated time (ISO 8601), provider, id, level, machine and message.
using System.Globalization;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType
{
    LogName = 1,
    FilePath = 2
}

public class EventLogSession
{
    public static EventLogSession GlobalSession { get; } = new();

    internal static string Folder => Environment.GetEnvironmentVariable("DRANENIX_EVENTLOG_DIR") ?? string.Empty;

    public IEnumerable<string> GetLogNames() =>
        Directory.Exists(Folder) ? Directory.EnumerateFiles(Folder).Select(Path.GetFileName).OfType<string>() : [];
}

public class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType)
    {
        Path = path;
        PathType = pathType;
    }

    public string Path { get; }
    public PathType PathType { get; }
    public bool ReverseDirection { get; set; }
}

public class EventLogReader : IDisposable
{
    private readonly Queue<string> _lines;

    public EventLogReader(EventLogQuery eventQuery)
    {
        var file = eventQuery.PathType == PathType.LogName
            ? Path.Combine(EventLogSession.Folder, eventQuery.Path)
            : eventQuery.Path;
        // A missing file raises the file system's not-found exception, not
        // EventLogNotFoundException as on Windows.
        var lines = File.ReadAllLines(file).Where(line => line.Length > 0);
        _lines = new Queue<string>(eventQuery.ReverseDirection ? lines.Reverse() : lines);
    }

    public EventRecord? ReadEvent() => _lines.TryDequeue(out var line) ? new EventRecord(line.Split('\t', 6)) : null;

    public void Dispose()
    {
    }
}

public class EventRecord : IDisposable
{
    private readonly string? _message;

    internal EventRecord(string[] fields)
    {
        TimeCreated = DateTime.Parse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        ProviderName = fields[1];
        Id = int.Parse(fields[2], CultureInfo.InvariantCulture);
        LevelDisplayName = fields[3];
        MachineName = fields[4];
        _message = fields.Length > 5 ? fields[5] : null;
    }

    public DateTime? TimeCreated { get; }
    public string ProviderName { get; }
    public int Id { get; }
    public string LevelDisplayName { get; }
    public string MachineName { get; }

    /// <summary>
    /// Returns the stored sixth field, or null, rather than formatting text from provider metadata
    /// as Windows does.
    /// </summary>
    public string? FormatDescription() => _message;

    public void Dispose()
    {
    }
}

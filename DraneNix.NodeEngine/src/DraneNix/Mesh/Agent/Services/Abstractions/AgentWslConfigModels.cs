namespace DraneNix.Mesh.Agent.Services.Abstractions;

/// <summary>
/// Valores relevantes de la seccion [wsl2] de %UserProfile%\.wslconfig. Todos
/// opcionales, la ausencia significa que se aplica el default de WSL. Ningun
/// valor es secreto (son ajustes de hardware virtual); la lectura no requiere
/// elevacion siempre que el perfil sea legible.
/// </summary>
public sealed record AgentWslGlobalConfig
{
    /// <summary>
    /// Sizes stay as the text written in the file rather than being parsed into numbers, so the
    /// operator sees the units exactly as given.
    /// </summary>
    public string? Memory { get; init; }
    public int? Processors { get; init; }
    public string? Swap { get; init; }
    public string? SwapFile { get; init; }
    public string? DefaultVhdSize { get; init; }
    public string? NetworkingMode { get; init; }
    /// <summary>
    /// These flags have three states: null means the key was absent and the default applies, while
    /// false means the file set it explicitly.
    /// </summary>
    public bool? Firewall { get; init; }
    public bool? DnsTunneling { get; init; }
    public bool? AutoProxy { get; init; }
}

/// <summary>
/// Valores de /etc/wsl.conf dentro de una distro. Todos opcionales, la ausencia
/// significa que se aplica el default de WSL.
/// </summary>
public sealed record AgentWslDistributionConfig
{
    /// <summary>
    /// The same three-state rule holds: null is "not set in wsl.conf", distinct from an explicit
    /// false.
    /// </summary>
    public bool? DisableWindowsInterop { get; init; }
    public bool? DisableAppendWindowsPath { get; init; }
    public bool? DisableAutoMountWindowsDrives { get; init; }
    public bool? MountFsTab { get; init; }
    public bool? GenerateHosts { get; init; }
    public bool? GenerateResolvConf { get; init; }
}

/// <summary>
/// Envoltorio de lectura de un fichero WSL: el texto crudo (para mostrar al
/// operador tal cual) y el valor interpretado. Separa «no existe el fichero»
/// (<see cref="RawText"/> nulo) de «existe pero no aporta esta clave» (Config
/// con las propiedades a nulo).
/// </summary>
public sealed record AgentWslConfigReadResult<TConfig>(TConfig Config, string? RawText);

/// <summary>
/// Evento del canal operacional WSL-Activity.
/// </summary>
/// <remarks>
/// <para>
/// Son metadatos operacionales: nombre del canal, proveedor estructurado,
/// identificador de evento, nivel, marca de tiempo, equipo y mensaje
/// descriptivo. No hay CommandLine, SID ni secretos.
/// </para>
/// <para>
/// El mensaje de estos eventos puede identificar la ruta de la distro y el
/// usuario en texto libre; ese texto se trata como no estructurado. Campos
/// estructurados (UserId, ...) no se inventan desde este modelo.
/// </para>
/// </remarks>
public sealed record AgentWslActivityEvent(
    string LogName,
    string? ProviderName,
    int EventId,
    string? Level,
    DateTime? TimeCreatedUtc,
    string? MachineName,
    string? Message);

/// <summary>
/// Resultado de la lectura de los canales operacionales WSL: los eventos de
/// WSL-Activity y, para diagnostico, los canales que el host reconoce.
/// </summary>
public sealed record AgentWslActivityLogResult(
    IReadOnlyList<AgentWslActivityEvent> Events,
    IReadOnlyList<string> DiscoveredLogs);

/// <summary>
/// Resultado de `mde-scan healthcheck`: disponibilidad, codigo de salida y
/// salidas estandar sin procesar.
/// </summary>
public sealed record AgentMdeHealthcheck(
    bool Available,
    int ExitCode,
    string StdOut,
    string StdErr);

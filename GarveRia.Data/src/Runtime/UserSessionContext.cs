/*
 * Holds the signed-in user for the running process. Start and Clear each replace every field
 * inside one lock, and IsAuthenticated depends only on UsuarioId.
 */
namespace GarveRia.Data.Runtime;

public sealed class UserSessionContext
{
    private readonly object _sync = new();

    public int? UsuarioId { get; private set; }
    public string UsuarioLogin { get; private set; } = string.Empty;
    public string NombreCompleto { get; private set; } = string.Empty;
    public DateTime? InicioSesion { get; private set; }
    public bool IsAuthenticated => UsuarioId.HasValue;

    public void Start(int usuarioId, string usuarioLogin, string nombreCompleto)
    {
        lock (_sync)
        {
            UsuarioId = usuarioId;
            // A null login or name becomes an empty string, and surrounding whitespace is trimmed.
            UsuarioLogin = usuarioLogin?.Trim() ?? string.Empty;
            NombreCompleto = nombreCompleto?.Trim() ?? string.Empty;
            InicioSesion = DateTime.Now;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            // Setting the id to null is what makes IsAuthenticated false.
            UsuarioId = null;
            UsuarioLogin = string.Empty;
            NombreCompleto = string.Empty;
            InicioSesion = null;
        }
    }
}

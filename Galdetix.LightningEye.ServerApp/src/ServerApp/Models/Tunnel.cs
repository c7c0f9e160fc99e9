/*
 * Carries a tunnel's hostname and token, both empty by default.
 */
namespace ServerApp.Models;

public class Tunnel
{
    public string Hostname { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}

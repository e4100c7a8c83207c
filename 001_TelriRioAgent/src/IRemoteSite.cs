using System.Text.Json;

namespace TelriRio.Agent
{
    /// <summary>
    /// Call is synchronous and returns once the reply has been parsed.
    /// </summary>
    public interface IRemoteSite
    {
        // One site method. body is what the controller sent; returns the parsed
        // JSON reply.
        JsonElement Call(object body);
    }
}

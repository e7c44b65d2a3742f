/*
 * Keeps the credential token in a file at a configured path, so it can be read back after a
 * restart. Every exception is swallowed: reading turns failure into null and writing into false.
 */
namespace QuasaZo.Agent;

/// <summary>
/// Durable persistence for the agent credential token across host restarts.
/// </summary>
public static class AgentCredentialTokenFile
{
    /// <summary>
    /// A blank path, a missing file, whitespace-only content or any I/O error all give null.
    /// Otherwise the result is the trimmed contents.
    /// </summary>
    public static string? TryRead(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            var fullPath = Path.GetFullPath(path.Trim());
            if (!File.Exists(fullPath))
                return null;

            var token = File.ReadAllText(fullPath).Trim();
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }
        catch
        {
            return null;
        }
    }

    public static bool TryWrite(string? path, string credentialToken)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(credentialToken))
            return false;

        try
        {
            var fullPath = Path.GetFullPath(path.Trim());
            var directory = Path.GetDirectoryName(fullPath);
            // Only created when the path has a parent. GetDirectoryName returns null for a root
            // path.
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // The token is first written to a sibling .tmp file and then moved over the target, so
            // the target is replaced by a fully written file rather than written in place.
            var tempPath = fullPath + ".tmp";
            File.WriteAllText(tempPath, credentialToken.Trim());
            File.Move(tempPath, fullPath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

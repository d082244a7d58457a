namespace ObsaDex.Application.Contracts.Chat;

public static class ChatIntentKey
{
    /// <summary>
    /// Lower-cased (invariant), each run of white space made one space, trimmed and cut to 64
    /// characters, so the key is the one that ChatIntentMetricService records.
    /// </summary>
    public static string FromMessage(string message)
    {
        var key = string.Join(' ', message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .ToLowerInvariant();
        return key.Length <= 64 ? key : key[..64].TrimEnd();
    }
}

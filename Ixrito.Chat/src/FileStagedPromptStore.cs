/*
 * Keeps a list of prompt strings as an indented JSON array in one file, returning an empty list
 * from Load and silently skipping Save when the file cannot be read or written.
 */
using System.Text.Json;

namespace Ixrito.Chat;

public sealed class FileStagedPromptStore : IStagedPromptStore
{
    private string m_path;

    public FileStagedPromptStore(string path)
    {
        m_path = path;
    }

    public IReadOnlyList<string> Load()
    {
        try
        {
            // A missing file, or a file whose JSON is the literal null, gives an empty list.
            return File.Exists(m_path)
                ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(m_path)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    public void Save(IReadOnlyList<string> prompts)
    {
        try
        {
            // WriteAllText fails if the directory is missing, so the directory is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(m_path)!);
            File.WriteAllText(
                m_path,
                JsonSerializer.Serialize(prompts, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

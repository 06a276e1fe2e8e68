/*
 * Stores a ClientStateSnapshot as indented JSON in the user's application data folder, or under
 * the app's base directory when that folder path is empty. Loading returns a snapshot with both
 * values null when the file is absent or holds JSON null, while saving creates the folder and
 * replaces the whole file.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Jank.Client.Models;

namespace Jank.Client.Services;

public sealed class ClientStateStore
{
    /// <summary>
    /// Web defaults use camelCase names and read names case-insensitively; null properties are left
    /// out on write and come back null on load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    private readonly string filePath;

    public ClientStateStore()
    {
        var appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrWhiteSpace(appDataRoot))
        {
            appDataRoot = AppContext.BaseDirectory;
        }

        filePath = Path.Combine(appDataRoot, "Jank AI", "client-state.json");
    }

    public async Task<ClientStateSnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
        {
            return new ClientStateSnapshot(null, null);
        }

        await using var stream = File.OpenRead(filePath);
        // Malformed JSON throws JsonException to the caller instead of producing the empty
        // snapshot.
        var snapshot = await JsonSerializer.DeserializeAsync<ClientStateSnapshot>(stream, JsonOptions, cancellationToken);
        return snapshot ?? new ClientStateSnapshot(null, null);
    }

    public async Task SaveAsync(ClientStateSnapshot snapshot, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(filePath);
        // CreateDirectory does nothing when the folder already exists, so every save can call it.
        Directory.CreateDirectory(directory!);
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, snapshot, JsonOptions, cancellationToken);
    }
}

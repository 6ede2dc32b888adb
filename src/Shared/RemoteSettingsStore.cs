/*
 * Persists one nullable alert-check interval as camelCase JSON in the machine-wide program folder,
 * with reads and writes serialized by one lock and every file or JSON failure absorbed instead of
 * thrown.
 */
using System.IO;
using System.Text.Json;
using GarbeTra.Core.Net;

namespace GarbeTra.Core;

public sealed class RemoteSettingsStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public RemoteSettingsStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Gartatra", "Alpha");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "remote_settings.json");
    }

    public RemoteSettings? Get()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path)) return null;
                // A file holding {"alertCheckIntervalSeconds":300} yields RemoteSettings(300); a
                // missing field gives a null interval, while a literal JSON null yields no
                // settings at all.
                var st = JsonSerializer.Deserialize<State>(File.ReadAllText(_path), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                return st is null ? null : new RemoteSettings(st.AlertCheckIntervalSeconds);
            }
            catch
            {
                return null;
            }
        }
    }

    public void Set(RemoteSettings settings)
    {
        lock (_gate)
        {
            try
            {
                var json = JsonSerializer.Serialize(new State(settings.AlertCheckIntervalSeconds), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                // Failures are dropped, so Get keeps returning the previous value or null.
                File.WriteAllText(_path, json);
            }
            catch
            {
                // ignore
            }
        }
    }

    private sealed record State(int? AlertCheckIntervalSeconds);
}

/*
 * Tracks donor emails and email-device pairs in process memory, using thread-safe dictionaries
 * whose values are always true. Only the presence of a key matters, and nothing survives a
 * restart.
 */
using System.Collections.Concurrent;

namespace TixView.Services;

public static class DatabaseService
{
    private static readonly ConcurrentDictionary<string, bool> _donors = new();
    private static readonly ConcurrentDictionary<string, bool> _devices = new();

    public static bool IsDonor(string email) => _donors.ContainsKey(email);
    public static void RegisterDonor(string email) => _donors[email] = true;

    public static void RegisterDevice(string email, string deviceId)
    {
        var key = $"{email}_{deviceId}";
        _devices[key] = true;
    }

    public static bool IsDeviceRegistered(string email, string deviceId)
    {
        var key = $"{email}_{deviceId}";
        return _devices.ContainsKey(key);
    }
}

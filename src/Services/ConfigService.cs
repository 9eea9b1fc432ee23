/*
 * Keeps named email configurations as one JSON string in platform preferences under a single key,
 * with an IsDefault flag marking the default one. Each operation loads the whole list, changes it
 * in memory and writes it back through SaveAllConfigs, so readers see the stored state rather than
 * a cached copy.
 */
using System.Collections.Generic;
using System.Text.Json;
using TixView.Models;

namespace TixView.Services;

public static class ConfigService
{
    // Obtiene la configuración predeterminada (persistente)
    private static EmailConfig? _DefaultConfig;
    public static EmailConfig? DefaultConfig
    {
        // Reads the list on every access and returns the first entry flagged as default, or null
        // if none is; the backing field is refreshed as a side effect.
        get
        {
            _DefaultConfig = LoadAllConfigs()
                .FirstOrDefault(c => c.IsDefault == true);
            return _DefaultConfig;
        }
    }
    // Guarda la configuración seleccionada en preferencias persistentes
    public static void SetDefaultConfig(string? name)
    {
        var allConfigs = LoadAllConfigs();
        foreach (var config in allConfigs)
        {
            // Names must match exactly and case matters: for "Work" in [Home, Work] only Work is
            // flagged, and a name that matches nothing clears every flag.
            config.IsDefault = config.Name == name;
            if (config.IsDefault)
            {
                _DefaultConfig = config;
            }
        }

        SaveAllConfigs(allConfigs);
    }

    public static void ClearDefaultConfig()
    {
        var allConfigs = LoadAllConfigs();
        if (_DefaultConfig != null)
        {
            _DefaultConfig.IsDefault = false;
            SaveConfig(_DefaultConfig);
        }
        foreach (var config in allConfigs)
        {
            config.IsDefault = false;
        }
        // Writes back the list loaded at the start with all flags cleared, so this is what ends up
        // stored after the SaveConfig call above.
        SaveAllConfigs(allConfigs);
    }

    public static List<EmailConfig> LoadAllConfigs()
    {
        if (!Preferences.Default.ContainsKey(ConfigsKey))
        {
            return new List<EmailConfig>();
        }
        var json = Preferences.Default.Get(ConfigsKey, string.Empty);
        // A stored JSON null deserializes to null, which becomes an empty list.
        return JsonSerializer.Deserialize<List<EmailConfig>>(json) ?? new List<EmailConfig>();
    }

    public static void SaveAllConfigs(List<EmailConfig> configs)
    {
        var json = JsonSerializer.Serialize(configs);
        Preferences.Default.Set(ConfigsKey, json);
    }

    public static void SaveConfig(EmailConfig config)
    {
        var configs = LoadAllConfigs();
        // Replacing an entry by name moves it to the end of the list.
        var existing = configs.FirstOrDefault(c => c.Name == config.Name);
        if (existing != null)
            configs.Remove(existing);

        if (config.IsDefault)
        {
            // deshabilitar el IsDefault de las demás configuraciones
            foreach (var c in configs)
            {
                c.IsDefault = false;
            }
        }
        
        configs.Add(config);
        SaveAllConfigs(configs);
    }

    public static void DeleteConfig(string name)
    {
        var configs = LoadAllConfigs();
        var config = configs.FirstOrDefault(c => c.Name == name);
        if (config != null)
        {
            configs.Remove(config);
            SaveAllConfigs(configs);
        }
    }

    public static bool AnyConfig() => LoadAllConfigs().Count > 0;

    public static void ClearAllConfigs() => Preferences.Default.Remove(ConfigsKey);

    private const string ConfigsKey = "email_configs";
}

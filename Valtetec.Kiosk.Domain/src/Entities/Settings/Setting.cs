/*
 * Keyed settings record whose constructor always creates an empty SettingValues bundle.
 */
using System;

namespace Valtetec.Kiosk.Domain.Entities.Settings;

public class Setting
{
    public Setting(string key)
    {
        Key = key;
        Values = new SettingValues();
    }

    /// <summary>
    /// The private setter is not assigned in the constructor.
    /// </summary>
    public Guid Id { get; private set; }
    public string Key { get; private set; }
    public SettingValues Values { get; private set; }
}

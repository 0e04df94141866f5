/*
 * Wraps BepInEx config entries and free-standing values so a sync layer can hold both a live value
 * and a local one. SyncedConfigEntry forwards Value to its BepInEx entry, and CustomSyncedValue
 * keeps it boxed in its base. Each AssignLocalValue decides whether a local value goes live now or
 * is parked in LocalBaseValue.
 */
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
    protected OwnConfigEntryBase() { }

    public abstract BepInEx.Configuration.ConfigEntryBase BaseConfig { get; }
    public object LocalBaseValue;
    public bool SynchronizedConfig = true;
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
    public readonly BepInEx.Configuration.ConfigEntry<T> SourceConfig;

    public SyncedConfigEntry(BepInEx.Configuration.ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

    public override BepInEx.Configuration.ConfigEntryBase BaseConfig => SourceConfig;
    
    public T Value
    {
        get => SourceConfig.Value;
        set => SourceConfig.Value = value;
    }

    /// <summary>
    /// A null LocalBaseValue means no local value is parked, so the value goes live; otherwise only
    /// the parked copy changes.
    /// </summary>
    public void AssignLocalValue(T value)
    {
        if (LocalBaseValue == null)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    public T Value
    {
        get => (T)BoxedValue;
        set => BoxedValue = value;
    }

    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority)
    {
        Value = value;
    }

    public void AssignLocalValue(T value)
    {
        if (localIsOwner)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

internal class ConfigurationManagerAttributes
{
    [UsedImplicitly] public bool? ReadOnly = false;
}

/*
 * Wraps configuration values so each can hold a local value next to the value in effect.
 * SyncedConfigEntry reads and writes directly through a BepInEx ConfigEntry. CustomSyncedValue
 * keeps its value as an object in its base class and casts it back on read. Both AssignLocalValue
 * methods decide whether a new value becomes live or is held as the local fallback.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync
{
	[PublicAPI]
	internal abstract class OwnConfigEntryBase
	{
		/// <summary>
		/// Null means no local value is held, and SyncedConfigEntry.AssignLocalValue then writes
		/// directly into the entry.
		/// </summary>
		public object? LocalBaseValue;

		/// <summary>
		///     Get the base config instance
		/// </summary>
		public abstract ConfigEntryBase BaseConfig { get; }

		public bool SynchronizedConfig = true;
	}

	[PublicAPI]
	internal class SyncedConfigEntry<T> : OwnConfigEntryBase
	{
		public readonly ConfigEntry<T> SourceConfig;

		public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

		/// <inheritdoc />
		public override ConfigEntryBase BaseConfig => SourceConfig;

		/// <summary>
		///     Get the config value
		/// </summary>
		public T Value
		{
			// Reads and writes go to the wrapped entry itself, so setting Value changes the
			// BepInEx setting directly.
			get => SourceConfig.Value;
			set => SourceConfig.Value = value;
		}

		/// <summary>
		///     Assign a value to be used locally. Used when no connection has been established.
		///     This should be set within a ConfigChanged callback function to ensure mods are kept informed of the correct
		///     values
		/// </summary>
		/// <param name="value"> New value to assign</param>
		public void AssignLocalValue(T value)
		{
			// Example: with LocalBaseValue null, assigning 5 sets the entry to 5. Once a local
			// value is held, assigning 5 only replaces the held value and the entry keeps what it
			// had.
			if (LocalBaseValue == null)
				Value = value;
			else
				LocalBaseValue = value;
		}
	}

	[PublicAPI]
	internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
	{
		/// <summary>
		///     The current value of the instance
		///     Returns null when invalid
		/// </summary>
		public T Value
		{
			get => (T)BoxedValue;
			set => BoxedValue = value;
		}

		/// <summary>
		///     Manage custom values to sync with clients
		/// </summary>
		/// <param name="configSync"> <see cref="ConfigSync">ConfigSync</see></param>
		/// <param name="identifier"> A unique ID used for identifying synced values</param>
		/// <param name="value"> The default value to use</param>
		/// <param name="priority"> Sync priority over other mods</param>
		public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(
			configSync, identifier, typeof(T), priority) =>
			Value = value;

		/// <summary>
		///     Helper method to assign a locally owned value to the instance.
		///     Boilerplate code in the setter is managed internally.
		///     To reset a value back to local use <see cref="BaseConfig">CustomSyncedValue.BaseConfig.WipeSyncedValue</see>()
		/// </summary>
		/// <param name="value"> The new value to assign locally</param>
		public void AssignLocalValue(T value)
		{
			// localIsOwner comes from the base class. When it is true the value becomes live at
			// once; otherwise it is kept in LocalBaseValue.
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
}

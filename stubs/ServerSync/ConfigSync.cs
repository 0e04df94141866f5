/*
 * Replacement for the parts of the vendored ServerSync library that the plug-in calls and no
 * registry serves: ConfigSync, which keeps the configuration entries and the locking entry that a
 * plug-in registers for synchronization, and the base of custom synchronized values. The network
 * exchange with a server is not part of it: every value stays the local one.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
	internal sealed class ConfigSync
	{
		public string DisplayName;
		public string CurrentVersion;
		public string MinimumRequiredVersion;
		internal readonly List<OwnConfigEntryBase> ConfigEntries = new List<OwnConfigEntryBase>();
		internal OwnConfigEntryBase LockingConfigEntry;

		public ConfigSync(string name)
		{
		}

		public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
		{
			SyncedConfigEntry<T> syncedEntry = new SyncedConfigEntry<T>(configEntry);
			ConfigEntries.Add(syncedEntry);
			return syncedEntry;
		}

		public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
		{
			SyncedConfigEntry<T> syncedEntry = new SyncedConfigEntry<T>(lockingConfig);
			LockingConfigEntry = syncedEntry;
			return syncedEntry;
		}
	}

	internal abstract class CustomSyncedValueBase
	{
		public object LocalBaseValue;
		/// <summary>
		/// True while no server's value is in force, so a locally assigned value takes effect.
		/// </summary>
		protected bool localIsOwner = true;

		protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
		{
		}

		public object BoxedValue { get; set; }
	}
}

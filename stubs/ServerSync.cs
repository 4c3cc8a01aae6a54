// ServerSync replacement: checks a plug-in's version on each connection and keeps its synced settings in step with the server's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public ConfigEntryBase BaseConfig = null!;
        public bool SynchronizedConfig = true;
    }

    /// <summary>
    /// Empty here; in ServerSync it holds its ConfigEntry&lt;T&gt; and a typed Value that reads and
    /// sets it.
    /// </summary>
    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
    }

    public class ConfigSync
    {
        static readonly List<ConfigSync> configSyncs = new();

        public readonly string Name;
        public string? DisplayName;
        public string? CurrentVersion;
        public string? MinimumRequiredVersion;

        readonly List<OwnConfigEntryBase> entries = new();
        ConfigEntryBase? lockingConfig;
        // On a client: the values that the server last sent, and whether its locking setting was on.
        readonly Dictionary<ConfigEntryBase, string> serverValues = new();
        bool serverLocked;
        bool applying;

        static ConfigSync() => new Harmony("ServerSync").Patch(
            AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)),
            postfix: new(typeof(ConfigSync), nameof(Patch_OnNewConnection)));

        public ConfigSync(string name)
        {
            Name = name;
            configSyncs.Add(this);
        }

        string RpcName => Name + " ConfigSync";

        bool Locked => lockingConfig != null &&
            ((IConvertible)lockingConfig.BoxedValue).ToInt32(CultureInfo.InvariantCulture) != 0;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedConfigEntry<T> syncedEntry = new() { BaseConfig = configEntry };
            entries.Add(syncedEntry);
            configEntry.SettingChanged += (_, _) => OnSettingChanged(syncedEntry);
            return syncedEntry;
        }

        /// <summary>
        /// Only stores the setting; ServerSync also adds it as a synced entry and returns that
        /// entry.
        /// </summary>
        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible =>
            this.lockingConfig = lockingConfig;

        static void Patch_OnNewConnection(ZNetPeer peer)
        {
            foreach (ConfigSync configSync in configSyncs)
            {
                peer.m_rpc.Register<ZPackage>(configSync.RpcName, configSync.RPC_ConfigSync);
                configSync.Send(peer);
            }
        }

        // Both sides send their version; the server also sends its lock and the values of its synced settings.
        void Send(ZNetPeer peer)
        {
            List<OwnConfigEntryBase> synced = ZNet.instance.IsServer()
                ? entries.Where(entry => entry.SynchronizedConfig).ToList()
                : new();
            ZPackage package = new();
            package.Write(CurrentVersion ?? "0.0.0");
            package.Write(Locked ? 1 : 0);
            package.Write(synced.Count);
            foreach (ConfigEntryBase entry in synced.Select(entry => entry.BaseConfig))
            {
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }
            peer.m_rpc.Invoke(RpcName, package);
        }

        void RPC_ConfigSync(ZRpc rpc, ZPackage package)
        {
            string version = package.ReadString();
            if (MinimumRequiredVersion != null && new Version(version) < new Version(MinimumRequiredVersion))
            {
                Debug.LogWarning($"{DisplayName ?? Name} {version} is below the {MinimumRequiredVersion} needed");
                if (ZNet.instance.GetPeer(rpc) is { } peer) ZNet.instance.Disconnect(peer);
                return;
            }
            if (ZNet.instance.IsServer()) return;
            serverLocked = package.ReadInt() != 0;
            for (int count = package.ReadInt(); count > 0; count--)
            {
                ConfigDefinition definition = new(package.ReadString(), package.ReadString());
                string value = package.ReadString();
                if (entries.FirstOrDefault(entry => entry.BaseConfig.Definition == definition) is { } entry)
                    Apply(entry.BaseConfig, serverValues[entry.BaseConfig] = value);
            }
        }

        void Apply(ConfigEntryBase entry, string value)
        {
            applying = true;
            try
            {
                entry.SetSerializedValue(value);
            }
            finally
            {
                applying = false;
            }
        }

        // A server passes its change on; while the server is locked, a client's own change is set back.
        void OnSettingChanged(OwnConfigEntryBase entry)
        {
            if (applying || ZNet.instance == null || !entry.SynchronizedConfig) return;
            if (ZNet.instance.IsServer())
                foreach (ZNetPeer peer in ZNet.instance.GetPeers()) Send(peer);
            else if (serverLocked && serverValues.TryGetValue(entry.BaseConfig, out string? value))
                Apply(entry.BaseConfig, value);
        }
    }
}

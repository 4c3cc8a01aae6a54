namespace TalveMex
{
    public static class RpcHandlers
    {
        // The peer sends its ModVersion when it connects (RegisterAndCheckVersion). Another version is logged as a
        // connection error, and a server drops that peer.
        public static void RPC_TalveMex_Version(ZRpc rpc, ZPackage pkg)
        {
            string version = pkg.ReadString();
            if (version == TalveMexPlugin.ModVersion)
            {
                TalveMexPlugin.TalveMexLogger.LogInfo($"Version check passed: the peer has {TalveMexPlugin.ModName} {version}");
                return;
            }

            TalveMexPlugin.ConnectionError =
                $"{TalveMexPlugin.ModName} installed: {TalveMexPlugin.ModVersion}, needed: {version}";
            TalveMexPlugin.TalveMexLogger.LogError(TalveMexPlugin.ConnectionError);
            if (ZNet.instance.IsServer() && ZNet.instance.GetPeer(rpc) is { } peer) ZNet.instance.Disconnect(peer);
        }
    }
}

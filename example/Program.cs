// The game's part: loads the plug-in as BepInEx does, starts the game's world and prints what the plug-in added to it,
// then quits on Enter or at the end of its input.
// Usage: [LANGUAGE] | server [PORT] [LANGUAGE] | client HOST:PORT [LANGUAGE]
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TalveMex;
using UnityEngine;

bool network = args.Length > 0 && args[0] is "server" or "client";
Localization.instance.SetLanguage(args.ElementAtOrDefault(network ? 2 : 0) ?? "English");
Chainloader.Start(typeof(TalveMexPlugin).Assembly);
GameObject main = new("_GameMain");
main.AddComponent<ZNetScene>();
main.AddComponent<ObjectDB>();

foreach (Recipe recipe in ObjectDB.instance.m_recipes)
    Console.WriteLine($"{recipe.m_craftingStation} {recipe.m_minStationLevel}: {Named(recipe.m_item)} <- " + string.Join(", ",
        recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} (+{r.m_amountPerLevel})")));
foreach (GameObject prefab in ObjectDB.instance.GetItemPrefab("Hammer")!.GetComponent<PieceTable>()!.m_pieces)
{
    Piece piece = prefab.GetComponent<Piece>()!;
    Console.WriteLine($"{piece.m_category} tab, {piece.m_craftingStation}: {Named(prefab)} <- " + string.Join(", ",
        piece.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} ({(r.m_recover ? "" : "not ")}recovered)")));
}

ZNet? net = network ? new(args[0] == "server") : null;
if (net?.IsServer() == true)
    Console.WriteLine($"listening on 127.0.0.1:{net.StartServer(int.Parse(args.ElementAtOrDefault(1) ?? "2456"))}");
else if (net != null)
{
    string[] address = args[1].Split(':');
    net.Connect(address[0], int.Parse(address[1]));
}

Console.WriteLine("Press Enter to quit");
Console.ReadLine();
net?.Shutdown();
// On the game's main thread, quitting waits for a settings reload that is under way.
lock (ThreadingHelper.SynchronizingObject) UnityEngine.Object.Destroy(Chainloader.ManagerObject);

string Named(GameObject prefab) => $"{prefab.name} ({Localization.instance.Localize("$" + prefab.name)})";

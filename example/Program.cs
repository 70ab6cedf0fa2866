// The start: does the host's part. The loader stand-in loads the built plug-in, then a tamed Boar that
// eats gets its food in its bag, is hurt, and eats from the bag over a few seconds of frames.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "TameTweaks.dll"));

var player = new GameObject("Player").AddComponent<Player>();
player.m_name = "Ragnar";
Player.m_localPlayer = player;

var berries = new GameObject("Raspberry").AddComponent<ItemDrop>();
berries.m_itemData.m_shared.m_name = "Raspberries";
var boar = new GameObject("Boar(Clone)");
boar.SetActive(false);
boar.AddComponent<ZNetView>();
var character = boar.AddComponent<Humanoid>();
character.m_health = 200f;
boar.AddComponent<MonsterAI>().m_consumeItems.Add(berries);
var tameable = boar.AddComponent<Tameable>();
boar.SetActive(true);
tameable.Tame();
tameable.Interact(player, false, false);

boar.GetComponentInChildren<Container>(true).GetInventory()
    .AddItem(new ItemDrop.ItemData { m_shared = berries.m_itemData.m_shared, m_stack = 3 });
character.SetHealth(60f);
System.Console.WriteLine("Boar hurt: health " + character.GetHealth() + "/" + character.GetMaxHealth());
for (int frame = 0; frame < 500; frame++)
{
    Engine.Frame(0.02f);
}
System.Console.WriteLine("Boar after 10 s: health " + character.GetHealth() + "/" + character.GetMaxHealth() +
    ", raspberries left in its bag: " + boar.GetComponentInChildren<Container>(true).GetInventory().GetAllItems().Sum(i => i.m_stack));

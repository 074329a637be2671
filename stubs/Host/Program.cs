/*
 * Stand-in for the hosts. As BepInEx's chainloader it creates the plug-in's object and component,
 * so Awake runs, with its folder under ./BepInEx; as the game it loads a save, creates the hero and
 * runs a few frames; as the mod menu it builds the plug-in's screen and prints it.
 */
using System;
using System.IO;
using BepInEx;
using Silksong.ModMenu.Plugin;
using UnityEngine;

Paths.BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
var plugin = new GameObject("BepInEx_Manager").AddComponent<RebalancedCrests.RebalancedCrests>();

PlayerData.instance = new PlayerData { CurrentCrestID = "Reaper" };
new GameObject("Hero").AddComponent<HeroController>();
EngineLoop.RunFrames(3);

Console.WriteLine(((IModMenuCustomMenu)plugin).BuildCustomMenu());

// The start: does the host's part and no more. BepInEx's loader adds the plug-in to a manager
// object (Awake, then Start on the first frame), the scene gets the objects the game always has,
// and the loop runs a few seconds of frames. Everything the plug-in logs goes to the console.
using System;
using BepInEx.Bootstrap;
using Photon.Pun;
using SelmeNia;
using UnityEngine;

var manager = new GameObject("BepInEx_Manager");
Chainloader.LoadPlugin(typeof(Plugin), manager);

new GameObject("PhotonMono").AddComponent<PhotonHandler>();
new GameObject("GameDirector").AddComponent<GameDirector>();
new GameObject("Player").AddComponent<PlayerController>();

EngineLoop.Run(3f);
Console.WriteLine($"Ran {Time.unscaledTime:F1} s of frames; config written to {BepInEx.Paths.ConfigPath}.");

// The start: does the loader's and the game's part. The game starts, BepInEx loads the plug-in, a
// small level is laid out with a player holding a valuable, the game's draw spawns the Huissier,
// and some seconds of frames run; the log prints as it goes.
using BepInEx.Bootstrap;
using UnityEngine;

Game.Start();
Chainloader.Start(typeof(Huissier.Plugin).Assembly);

var level = LevelGenerator.CreatePlain();
var player = PlayerAvatar.Create("Player", new Vector3(20f, 0f, 20f));
var vase = ValuableObject.Create("Valuable Vase", 1000f, player.physGrabber.HoldPoint);
player.physGrabber.Grab(vase.physGrabObject);
level.Generate();

Engine.Run(32f);
System.Console.WriteLine($"[Example] the vase is worth ${vase.dollarValueCurrent:0}.");

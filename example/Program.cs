/*
 * Runs the three example scenes in order against a freshly deleted config folder.
 */
using System;
using System.IO;

string config = Path.Combine(AppContext.BaseDirectory, "config");
if (Directory.Exists(config)) Directory.Delete(config, true);
Chests.Play(config);
Crafting.Play(config);
MapWorld.Play(config);

// The host's part: starts the game stand-in, has BepInEx load the plug-in, and plays the level and the
// players from the commands of the file named as the argument, else of standard input.
using System;
using System.IO;

var input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
new Example.Runner().Run(input);

/*
 * The global usings the other files rely on.
 */
global using Mono.Cecil.Cil;
global using MonoMod.Cil;
global using Lanrania;
global using UnityEngine;
global using UnityEngine.Networking;
global using static RoR2.DotController;
global using System;
global using System.Reflection;
global using RoR2;
global using ItemStatistics.Gui;
global using System.Buffers;
global using System.Runtime.InteropServices;
global using static ItemStatistics.Hooks.ILExtensions;

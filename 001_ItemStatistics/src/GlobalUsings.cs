/*
 * The global usings the other files rely on.
 */
global using Mono.Cecil.Cil;
global using MonoMod.Cil;
global using Lanrania;
global using UnityEngine;
global using UnityEngine.Networking;
global using static RoR2.DotController;

/*
 * Lets a modded client send blast, bullet and overlap attacks to a modded host along with the
 * index of each attack's source. Each send path checks TrackModdedUsers.isModdedServer and a
 * non-null source_inflictor, then calls a command on the local user in place of the game's own
 * send. The bullet and overlap handlers are cloned into delegates that take an already read
 * message. For overlaps, ProcessHits sets OverlapSourceContext.current around PerformDamageServer,
 * whose hook copies it onto the DamageInfo.
 */
using Lanrania;
using HGCSharpUtils;
using ItemStatistics.Components;
using ItemStatistics.Hooks;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Networking;

namespace ItemStatistics.Networking;

[Hook]
internal static class NetworkHooks
{
  /// <summary>
  /// Clone of BulletAttack.HandleBulletDamage that reads from a reader and stamps the given Index
  /// on the damage; it stays null if generation fails, which disables bullet source sending.
  /// </summary>
  internal static Action<NetworkReader, Index> modified_HandleBulletDamage;

  internal static Action<OverlapMessage> modified_HandleOverlapAttackHits;

  private delegate void BlastAttack_ClientReportDamage(in BlastAttack.BlastAttackDamageInfo blastAttack);
  [Hook(typeof(BlastAttack), nameof(BlastAttack.ClientReportDamage))]
  private static void NetworkMessage_On_BlastAttack_ClientReportDamage(
    BlastAttack_ClientReportDamage orig,
    in BlastAttack.BlastAttackDamageInfo blastAttack)
  {
    // Without a modded host or a known source, the game's own report runs unchanged.
    if (TrackModdedUsers.isModdedServer && blastAttack.source_inflictor != null)
      TrackModdedUsers.localUser.CallCmdBlastAttack(new BlastMessage(blastAttack));
    else orig.Invoke(blastAttack);
  }

  /// <summary>
  /// The first parameter becomes a NetworkReader and an Index parameter is appended; the clone is
  /// detached from the original so it can be generated on its own.
  /// </summary>
  [Hook]
  private static void GenerateBulletDealDamage()
  {
    using DynamicMethodDefinition dmd = new(typeof(BulletAttack).GetMethod(
      "HandleBulletDamage",
      BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
      null,
      new Type[] { typeof(NetworkMessage) },
      null));
    dmd.Definition.Parameters[0].ParameterType = dmd.Module.ImportReference(typeof(NetworkReader));
    dmd.Definition.Parameters.Add(new ParameterDefinition(dmd.Module.ImportReference(typeof(Index))));
    dmd.RemoveOriginalMethod();
    using ILContext il = new(dmd.Definition);
    ILCursor cursor = new(il);
    //replace the usage of readingMessage.reader with readingReader
    while (cursor.TryGotoNext(a => a.MatchLdfld<NetworkMessage>("reader"))) cursor.Remove();
    cursor.Index = 0;
    var infovar = il.Body.Variables.First(a => a.VariableType.Name == "DamageInfo");
    if (!cursor.TryGotoNext(MoveType.After, a => a.MatchStloc(infovar.Index)))
    {
      log.LogErrorCaller(cursor, "bullet networking");
      return;
    }
    // Right after the DamageInfo local is stored, this emits info.source_inflictor = new
    // SourceInflictor(index) from the appended argument.
    //info.source_inflictor = new SourceInflictor(source_index);
    cursor.Emit(OpCodes.Ldloc, infovar);
    cursor.Emit(OpCodes.Ldarg_1);
    cursor.Emit(OpCodes.Newobj, typeof(SourceInflictor).GetConstructor(new[] { typeof(Index) }));
    cursor.Emit<DamageInfo>(OpCodes.Stfld, nameof(DamageInfo.source_inflictor));
    modified_HandleBulletDamage = dmd.Generate().CreateDelegate<Action<NetworkReader, Index>>();
  }

  [Hook(typeof(BulletAttack), nameof(BulletAttack.DefaultHitCallbackImplementation))]
  private static void NetworkSource_IL_BulletAttack_DefaultHitCallbackImplementation(ILContext il)
  {
    SourceHooks.PassSource_IL_Attack_OnArrival<DamageInfo>(il);
    if (modified_HandleBulletDamage == null) { log.error("failed to generate HandleBulletDamage, skipping bullet source networking"); return; }
    
    ILCursor cursor = new(il);
    ILLabel branch_end = null;
    // Finds the end of the client-ready branch, used to skip the game's send, then the point right
    // after the bullet message is finished.
    //after the `ClientScene.ready` branch, after next FinishMessage
    //if(isModdedServer && attack.source_inflictor != null) TrackModdedUsers.localUser.CallCmdBulletAttack(new BulletMessage(messageWriter, attack))
    if (!cursor.TryGotoNext(MoveType.After,
      a => a.MatchCallOrCallvirt(typeof(ClientScene), "get_" + nameof(ClientScene.ready)),
      a => a.MatchBrfalse(out branch_end)) ||
      !cursor.TryGotoNext(MoveType.After,
      a => a.MatchCallOrCallvirt<NetworkWriter>(nameof(NetworkWriter.FinishMessage))))
    { log.LogErrorCaller(cursor, "bullet source networking"); return; }

    void SendBulletMessage(NetworkWriter writer, BulletAttack attack) =>
      TrackModdedUsers.localUser.CallCmdBulletAttack(new(writer, attack));

    // The label sits on the original code after FinishMessage, so failing either check falls
    // through to the normal send.
    ILLabel branch_after = cursor.MarkLabelBefore();
    cursor.Emit<TrackModdedUsers>(OpCodes.Ldsfld, nameof(TrackModdedUsers.isModdedServer));
    cursor.Emit(OpCodes.Brfalse, branch_after);
    cursor.Emit(OpCodes.Ldarg_0);
    cursor.Emit<BulletAttack>(OpCodes.Ldfld, nameof(BulletAttack.source_inflictor));
    cursor.Emit(OpCodes.Brfalse, branch_after);
    cursor.Emit<BulletAttack>(OpCodes.Ldsfld, nameof(BulletAttack.messageWriter));
    cursor.Emit(OpCodes.Ldarg_0);
    cursor.EmitDelegate<Action<NetworkWriter, BulletAttack>>(SendBulletMessage);
    // Jumps to where the ClientScene.ready branch ends, so the message is not also sent the game's
    // way.
    cursor.Emit(OpCodes.Br, branch_end);
  }

  [Hook]
  private static void GenerateOverlapDealDamage()
  {
    using DynamicMethodDefinition dmd = new(typeof(OverlapAttack).GetMethod(
      "HandleOverlapAttackHits",
      BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
      null,
      new Type[] { typeof(NetworkMessage) },
      null));
    dmd.Definition.Parameters[0].ParameterType = dmd.Module.ImportReference(typeof(OverlapMessage));
    dmd.RemoveOriginalMethod();
    using ILContext il = new(dmd.Definition);
    ILCursor cursor = new(il);
    if (!cursor.TryGotoNext(a => a.MatchLdarg(0),
      a => a.MatchLdsfld<OverlapAttack>(nameof(OverlapAttack.incomingMessage)),
      a => a.MatchCallOrCallvirt<NetworkMessage>(nameof(NetworkMessage.ReadMessage))))
    { log.LogErrorCaller(cursor, "overlap networking"); return; }
    // Steps past ldarg.0 and loads the argument's overlap_attack. The incomingMessage load becomes
    // a store, so that static is set straight from the argument, and the ReadMessage call is
    // removed.
    //move past load argument 0
    cursor.Index += 1;
    //use overlap_attack instead
    cursor.Emit<OverlapMessage>(OpCodes.Ldfld, nameof(OverlapMessage.overlap_attack));
    //since the message is already loaded, we can use a store operation to assign it to the incoming instance data
    cursor.Next.OpCode = OpCodes.Stsfld;
    //remove the ReadMessage call
    cursor.Index += 1;
    cursor.Remove();
    modified_HandleOverlapAttackHits = dmd.Generate().CreateDelegate<Action<OverlapMessage>>();
  }
  /// <summary>
  /// Ambient source index for overlap damage. Constructing saves the previous value and sets the
  /// new one, and Dispose restores it, so nested scopes unwind in order.
  /// </summary>
  internal readonly struct OverlapSourceContext : IDisposable
  {
    internal static Index current;
    internal static bool has_value => current.isNotNone;

    readonly Index prev;
    public OverlapSourceContext(Index value) { prev = current; current = value; }
    public void Dispose() => current = prev;
  }
  [Hook(typeof(OverlapAttack), nameof(OverlapAttack.ProcessHits))]
  private static void NetworkSource_IL_OverlapAttack_ProcessHits(ILContext il)
  {
    //wrap from after the `NetworkServer.active` check up to after PerformDamageServer in a source context
    ILCursor cursor = new(il);
    if (!cursor.TryGotoNext(MoveType.After,
      a => a.MatchCall<OverlapAttack>(nameof(OverlapAttack.PerformDamageServer))))
    { log.LogErrorCaller(cursor, "overlap source after"); return; }
    var reached = cursor.Next;
    if (!cursor.TryGotoPrev(MoveType.After,
      a => a.MatchCall<NetworkServer>("get_" + nameof(NetworkServer.active)),
      a => a.MatchBrfalse(out _)))
    { log.LogErrorCaller(cursor, "overlap source before"); return; }
    var index_pushed = cursor.DefineLabel();
    var has_source = cursor.DefineLabel();
    cursor.Emit(OpCodes.Ldarg_0);
    cursor.Emit<OverlapAttack>(OpCodes.Ldfld, nameof(OverlapAttack.source_inflictor));
    // Pushes source_inflictor.source_chain.source_index when the attack has a source and
    // Index.none otherwise; both paths leave one Index on the stack at index_pushed.
    cursor.Emit(OpCodes.Brtrue, has_source);
    cursor.Emit(OpCodes.Ldsfld, typeof(Index).GetField("none"));
    cursor.Emit(OpCodes.Br, index_pushed);
    cursor.MarkLabel(has_source);
    cursor.Emit(OpCodes.Ldarg_0);
    cursor.Emit<OverlapAttack>(OpCodes.Ldfld, nameof(OverlapAttack.source_inflictor));
    cursor.Emit<SourceInflictor>(OpCodes.Ldflda, nameof(SourceInflictor.source_chain));
    cursor.Emit<ProcChain>(OpCodes.Call, "get_" + nameof(ProcChain.source_index));
    cursor.MarkLabel(index_pushed);
    var local = cursor.AddNewVariable<OverlapSourceContext>();
    cursor.Emit(OpCodes.Newobj, typeof(OverlapSourceContext).GetConstructor(new[] { typeof(Index) }));
    cursor.Emit(OpCodes.Stloc, local);
    // Wraps the code from here to reached in a using on local, so current is set during
    // PerformDamageServer and restored after it.
    cursor.DoUsingContext<OverlapSourceContext>(cursor.Next, reached, local);
    // effectively this emits: using (context) { if (cond) PerformDamageServer(); }
    // which is (more or less) what would happen in method

    if (modified_HandleOverlapAttackHits == null) { log.error("failed to generate HandleOverlapAttackHits, skipping overlap source networking"); return; }
    // The instruction after the game's send becomes the jump target when the message goes through
    // the command instead.
    if (!cursor.TryGotoNext(MoveType.After,
      a => a.MatchCallOrCallvirt<NetworkConnection>(nameof(NetworkConnection.SendByChannel)),
      a => a.MatchPop()))
    { log.LogErrorCaller(cursor, "overlap network source send"); return; }
    var branch_after_send = cursor.MarkLabel();
    if (!cursor.TryGotoPrev(a => a.MatchLdsfld(typeof(PlatformSystems), nameof(PlatformSystems.networkManager))))
    { log.LogErrorCaller(cursor, "overlap network source system"); return; }
    void SendOverlapMessage(OverlapAttack.OverlapAttackMessage message, OverlapAttack attack) =>
      TrackModdedUsers.localUser.CallCmdOverlapAttack(new(message, attack));
    ILLabel branch_after = cursor.MarkLabelBefore();
    cursor.Emit<TrackModdedUsers>(OpCodes.Ldsfld, nameof(TrackModdedUsers.isModdedServer));
    cursor.Emit(OpCodes.Brfalse, branch_after);
    cursor.Emit(OpCodes.Ldarg_0);
    cursor.Emit<OverlapAttack>(OpCodes.Ldfld, nameof(OverlapAttack.source_inflictor));
    cursor.Emit(OpCodes.Brfalse, branch_after);
    cursor.Emit<OverlapAttack>(OpCodes.Ldsfld, nameof(OverlapAttack.outgoingMessage));
    cursor.Emit(OpCodes.Ldarg_0);
    cursor.EmitDelegate<Action<OverlapAttack.OverlapAttackMessage, OverlapAttack>>(SendOverlapMessage);
    // After the command sends outgoingMessage with the source index, the game's own send is
    // skipped.
    cursor.Emit(OpCodes.Br, branch_after_send);
  }
  /// <summary>
  /// Host side: when OverlapSourceContext.current holds an index, the new DamageInfo gets a
  /// SourceInflictor built from it; with Index.none it is left as it was.
  /// Replaces DamageInfo.source_inflictor with a new SourceInflictor built from OverlapSourceContext.current when it has a value
  /// </summary>
  [Hook(typeof(OverlapAttack), nameof(OverlapAttack.PerformDamageServer))]
  private static void PassSource_IL_OverlapAttack_PerformDamage(ILContext il)
  {
    ILCursor cursor = new(il);
    //stloc.s DamageInfo
    var infovar = il.Body.Variables.First(a => a.VariableType.Name == "DamageInfo");
    if (!cursor.TryGotoNext(MoveType.After, a => a.MatchStloc(infovar.Index)))
    { log.LogErrorCaller(cursor, "overlap networking"); return; }
    var branch_end = cursor.MarkLabelBefore();
    cursor.Emit<OverlapSourceContext>(OpCodes.Ldsflda, nameof(OverlapSourceContext.current));
    //if(!OverlapSourceContext.has_value) (becomes) goto skipnew
    cursor.Emit<Index>(OpCodes.Call, "get_" + nameof(Index.isNotNone));
    cursor.Emit(OpCodes.Brfalse, branch_end);
    cursor.Emit(OpCodes.Ldloc, infovar);
    cursor.Emit<OverlapSourceContext>(OpCodes.Ldsfld, nameof(OverlapSourceContext.current));
    cursor.Emit(OpCodes.Newobj, typeof(SourceInflictor).GetConstructor(new[] { typeof(Index) }));
    cursor.Emit<DamageInfo>(OpCodes.Stfld, nameof(DamageInfo.source_inflictor));
  }
}

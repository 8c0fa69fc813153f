using Lanrania;
using ItemStatistics.Components;
using ItemStatistics.Hooks;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine.Networking;

namespace ItemStatistics.Networking {
    [Hook]
    internal static class NetworkHooks {
        internal readonly struct OverlapSourceContext : IDisposable {
            internal static Index current;

            private readonly Index prev;

            internal static bool has_value => current.isNotNone;

            public OverlapSourceContext(Index value) {
                prev = current;
                current = value;
            }

            public void Dispose() {
                current = prev;
            }
        }

        private delegate void BlastAttack_ClientReportDamage(in BlastAttack.BlastAttackDamageInfo blastAttack);

        internal static Action<NetworkReader, Index> modified_HandleBulletDamage;
        internal static Action<OverlapMessage> modified_HandleOverlapAttackHits;

        [Hook(typeof(BlastAttack), nameof(BlastAttack.ClientReportDamage))]
        static void NetworkMessage_On_BlastAttack_ClientReportDamage(BlastAttack_ClientReportDamage orig, in BlastAttack.BlastAttackDamageInfo blastAttack) {
            if(TrackModdedUsers.isModdedServer && blastAttack.source_inflictor != null)
                TrackModdedUsers.localUser.CallCmdBlastAttack(new BlastMessage(blastAttack));
            else orig(blastAttack);
        }

        [Hook]
        static void GenerateBulletDealDamage() {
            using(var generated = new DynamicMethodDefinition(typeof(BulletAttack).GetMethod(nameof(BulletAttack.HandleBulletDamage), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(NetworkMessage) }, null))) {
                generated.Definition.Parameters[0].ParameterType = generated.Module.ImportReference(typeof(NetworkReader));
                generated.Definition.Parameters.Add(new Mono.Cecil.ParameterDefinition(generated.Module.ImportReference(typeof(Index))));

                generated.RemoveOriginalMethod();

                using(var context = new ILContext(generated.Definition)) {
                    var f = new ILCursor(context);

                    //replace the usage of readingMessage.reader with readingReader
                    while(f.TryGotoNext(a => a.MatchLdfld<NetworkMessage>(nameof(NetworkMessage.reader)))) {
                        f.Remove();
                    }
                    f.Index = 0;

                    var infovar = context.Body.Variables.First(a => a.VariableType.Name == "DamageInfo");
                    if(!f.TryGotoNext(MoveType.After, a => a.MatchStloc(infovar.Index))) {
                        log.LogErrorCaller(f, "bullet networking");
                        return;
                    }

                    //info.source_inflictor = new SourceInflictor(source_index);
                    f.Emit(OpCodes.Ldloc, infovar);
                    f.Emit(OpCodes.Ldarg_1); //source_index parameter
                    f.Emit(OpCodes.Newobj, typeof(SourceInflictor).GetConstructor(new Type[] { typeof(Index) }));
                    f.Emit<DamageInfo>(OpCodes.Stfld, nameof(DamageInfo.source_inflictor));
                }

                modified_HandleBulletDamage = generated.Generate().CreateDelegate<Action<NetworkReader, Index>>();
            }
        }

        [Hook(typeof(BulletAttack), nameof(BulletAttack.DefaultHitCallbackImplementation))]
        static void NetworkSource_IL_BulletAttack_DefaultHitCallbackImplementation(ILContext il) {
            SourceHooks.PassSource_IL_Attack_OnArrival<DamageInfo>(il);

            if(modified_HandleBulletDamage == null) {
                log.error("failed to generate HandleBulletDamage, skipping bullet source networking");
                return;
            }

            //after the `ClientScene.ready` branch, after next FinishMessage
            //if(isModdedServer && attack.source_inflictor != null) TrackModdedUsers.localUser.CallCmdBulletAttack(new BulletMessage(messageWriter, attack))

            var f = new ILCursor(il);
            ILLabel branch_end = null;
            if(!f.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt(typeof(ClientScene), "get_" + nameof(ClientScene.ready)), a => a.MatchBrfalse(out branch_end))
                || !f.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt<NetworkWriter>(nameof(NetworkWriter.FinishMessage)))) {
                log.LogErrorCaller(f, "bullet source networking");
                return;
            }

            static void SendBulletMessage(NetworkWriter writer, BulletAttack attack) {
                TrackModdedUsers.localUser.CallCmdBulletAttack(new BulletMessage(writer, attack));
            }

            var continueLabel = f.MarkLabelBefore();
            f.Emit<TrackModdedUsers>(OpCodes.Ldsfld, nameof(TrackModdedUsers.isModdedServer));
            f.Emit(OpCodes.Brfalse, continueLabel);
            f.Emit(OpCodes.Ldarg_0);
            f.Emit<BulletAttack>(OpCodes.Ldfld, nameof(BulletAttack.source_inflictor));
            f.Emit(OpCodes.Brfalse, continueLabel);
            f.Emit<BulletAttack>(OpCodes.Ldsfld, nameof(BulletAttack.messageWriter));
            f.Emit(OpCodes.Ldarg_0);
            f.EmitDelegate<Action<NetworkWriter, BulletAttack>>(SendBulletMessage);
            f.Emit(OpCodes.Br, branch_end);
        }

        [Hook]
        static void GenerateOverlapDealDamage() {
            using(var generated = new DynamicMethodDefinition(typeof(OverlapAttack).GetMethod(nameof(OverlapAttack.HandleOverlapAttackHits), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(NetworkMessage) }, null))) {
                generated.Definition.Parameters[0].ParameterType = generated.Module.ImportReference(typeof(OverlapMessage));

                generated.RemoveOriginalMethod();

                using(var context = new ILContext(generated.Definition)) {
                    var f = new ILCursor(context);

                    if(!f.TryGotoNext(a => a.MatchLdarg(0), a => a.MatchLdsfld<OverlapAttack>(nameof(OverlapAttack.incomingMessage)), a => a.MatchCallOrCallvirt<NetworkMessage>(nameof(NetworkMessage.ReadMessage)))) {
                        log.LogErrorCaller(f, "overlap networking");
                        return;
                    }
                    //move past load argument 0
                    f.Index += 1;
                    //use overlap_attack instead
                    f.Emit<OverlapMessage>(OpCodes.Ldfld, nameof(OverlapMessage.overlap_attack));
                    //since the message is already loaded, we can use a store operation to assign it to the incoming instance data
                    f.Next.OpCode = OpCodes.Stsfld;
                    //remove the ReadMessage call
                    f.Index += 1; f.Remove();
                }

                modified_HandleOverlapAttackHits = generated.Generate().CreateDelegate<Action<OverlapMessage>>();
            }
        }

        [Hook(typeof(OverlapAttack), nameof(OverlapAttack.ProcessHits))]
        static void NetworkSource_IL_OverlapAttack_ProcessHits(ILContext il) {
            //wrap from after the `NetworkServer.active` check up to after PerformDamageServer in a source context
            var f = new ILCursor(il);

            if(!f.TryGotoNext(MoveType.After, a => a.MatchCall<OverlapAttack>(nameof(OverlapAttack.PerformDamageServer)))) {
                log.LogErrorCaller(f, "overlap source after");
                return;
            }
            var fnext = f.Next;
            
            if(!f.TryGotoPrev(MoveType.After, a => a.MatchCall<NetworkServer>("get_" + nameof(NetworkServer.active)), a => a.MatchBrfalse(out _))) {
                log.LogErrorCaller(f, "overlap source before");
                return;
            }
            var continueLabel = f.DefineLabel();
            var setLabel = f.DefineLabel();
            f.Emit(OpCodes.Ldarg_0);
            f.Emit<OverlapAttack>(OpCodes.Ldfld, nameof(OverlapAttack.source_inflictor));
            f.Emit(OpCodes.Brtrue, setLabel);

            f.Emit(OpCodes.Ldsfld, typeof(Index).GetField(nameof(Index.none)));
            f.Emit(OpCodes.Br, continueLabel);

            f.MarkLabel(setLabel);

            f.Emit(OpCodes.Ldarg_0);
            f.Emit<OverlapAttack>(OpCodes.Ldfld, nameof(OverlapAttack.source_inflictor));
            f.Emit<SourceInflictor>(OpCodes.Ldflda, nameof(SourceInflictor.source_chain));
            f.Emit<ProcChain>(OpCodes.Call, "get_" + nameof(ProcChain.source_index));

            f.MarkLabel(continueLabel);

            var ctxvar = f.AddNewVariable<OverlapSourceContext>();
            f.Emit(OpCodes.Newobj, typeof(OverlapSourceContext).GetConstructor(new Type[] { typeof(Index) }));
            f.Emit(OpCodes.Stloc, ctxvar);
            f.DoUsingContext<OverlapSourceContext>(f.Next, fnext, ctxvar);

            if(modified_HandleOverlapAttackHits == null) {
                log.error("failed to generate HandleOverlapAttackHits, skipping overlap source networking");
                return;
            }

            if(!f.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt<NetworkConnection>(nameof(NetworkConnection.SendByChannel)), a => a.MatchPop())) {
                log.LogErrorCaller(f, "overlap network source send");
                return;
            }
            var continueOverlapSend = f.MarkLabel();

            if(!f.TryGotoPrev(a => a.MatchLdsfld(typeof(PlatformSystems), nameof(PlatformSystems.networkManager)))) {
                log.LogErrorCaller(f, "overlap network source system");
                return;
            }

            static void SendOverlapMessage(OverlapAttack.OverlapAttackMessage message, OverlapAttack attack) {
                TrackModdedUsers.localUser.CallCmdOverlapAttack(new OverlapMessage(message, attack));
            }

            var continueLabel2 = f.MarkLabelBefore();
            f.Emit<TrackModdedUsers>(OpCodes.Ldsfld, nameof(TrackModdedUsers.isModdedServer));
            f.Emit(OpCodes.Brfalse, continueLabel2);
            f.Emit(OpCodes.Ldarg_0);
            f.Emit<OverlapAttack>(OpCodes.Ldfld, nameof(OverlapAttack.source_inflictor));
            f.Emit(OpCodes.Brfalse, continueLabel2);
            f.Emit<OverlapAttack>(OpCodes.Ldsfld, nameof(OverlapAttack.outgoingMessage));
            f.Emit(OpCodes.Ldarg_0);
            f.EmitDelegate<Action<OverlapAttack.OverlapAttackMessage, OverlapAttack>>(SendOverlapMessage);
            f.Emit(OpCodes.Br, continueOverlapSend);
        }

        /// <summary>
        /// Replaces DamageInfo.source_inflictor with a new SourceInflictor built from OverlapSourceContext.current when it has a value
        /// </summary> 
        [Hook(typeof(OverlapAttack), nameof(OverlapAttack.PerformDamageServer))]
        static void PassSource_IL_OverlapAttack_PerformDamage(ILContext il) {
            var f = new ILCursor(il);

            //stloc.s DamageInfo
            var infovar = il.Body.Variables.First(a => a.VariableType.Name == "DamageInfo");
            if(!f.TryGotoNext(MoveType.After, a => a.MatchStloc(infovar.Index))) {
                log.LogErrorCaller(f, "overlap networking");
                return;
            }

            var continueLabel = f.MarkLabelBefore();
            f.Emit<OverlapSourceContext>(OpCodes.Ldsflda, nameof(OverlapSourceContext.current));
            //if(!OverlapSourceContext.has_value) (becomes) goto skipnew
            f.Emit<Index>(OpCodes.Call, "get_" + nameof(Index.isNotNone));
            f.Emit(OpCodes.Brfalse, continueLabel);

            f.Emit(OpCodes.Ldloc, infovar);
            f.Emit<OverlapSourceContext>(OpCodes.Ldsfld, nameof(OverlapSourceContext.current));
            f.Emit(OpCodes.Newobj, typeof(SourceInflictor).GetConstructor(new Type[] { typeof(Index) }));
            f.Emit<DamageInfo>(OpCodes.Stfld, nameof(DamageInfo.source_inflictor));
        }
    }

    /// <summary>
    /// Custom network encoding for OverlapAttack's arguments to pass the source index.
    /// </summary>
    public readonly struct OverlapMessage {
        internal readonly Index source_index;
        internal readonly OverlapAttack.OverlapAttackMessage overlap_attack;

        public OverlapMessage(OverlapAttack.OverlapAttackMessage overlap_attack, OverlapAttack attack) {
            source_index = attack.source_inflictor.source_chain.source_index;
            this.overlap_attack = overlap_attack;
        }

        public OverlapMessage(NetworkReader reader) {
            source_index = Index.Deserialize(reader);
            overlap_attack = new OverlapAttack.OverlapAttackMessage();
            overlap_attack.Deserialize(reader);
        }

        internal static void Serialize(NetworkWriter writer, OverlapMessage value) {
            Index.Serialize(writer, value.source_index);
            value.overlap_attack.Serialize(writer);
        }

        internal static OverlapMessage Deserialize(NetworkReader reader) {
            return new OverlapMessage(reader);
        }
    }
}

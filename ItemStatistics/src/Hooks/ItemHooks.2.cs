/*
 * Counts what items do for each player by patching game methods. IL manipulators move an ILCursor
 * to a known call or field access and insert delegates that find the acting master's
 * TrackedInventory and add attempts, successes or gold. Wrapper hooks call orig and count from its
 * result. Heal and barrier sites are tagged through HCHeal's healIndex helpers, and attacks
 * created inside a patched method get an item source through IL_AddSourceToAttack. A DamageInfo
 * copier built once in the static constructor lets the Runic Lens wrapper change a copy instead of
 * the caller's object.
 */
namespace ItemStatistics.Hooks;

[Hook]
static class ItemHooks
{
	/// <summary>
	/// Shallow copier for DamageInfo; reference fields in the copy point at the same objects as in
	/// the original.
	/// </summary>
	static readonly Func<DamageInfo, DamageInfo> clone_damageinfo;

	static ItemHooks()
	{
		// The final true skips visibility checks, which lets the emitted code read and write
		// non-public fields.
		System.Reflection.Emit.DynamicMethod method = new("clone_damageinfo", typeof(DamageInfo), [typeof(DamageInfo)], true);
		System.Reflection.Emit.ILGenerator il = method.GetILGenerator();
		il.Emit(System.Reflection.Emit.OpCodes.Newobj, typeof(DamageInfo).GetConstructor(Type.EmptyTypes));
		foreach(FieldInfo field in typeof(DamageInfo).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
		{
			// Dup keeps the new object on the stack across every field copy, so after the loop it
			// is the value returned.
			il.Emit(System.Reflection.Emit.OpCodes.Dup);
			il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
			il.Emit(System.Reflection.Emit.OpCodes.Ldfld, field);
			il.Emit(System.Reflection.Emit.OpCodes.Stfld, field);
		}
		il.Emit(System.Reflection.Emit.OpCodes.Ret);
		clone_damageinfo = (Func<DamageInfo, DamageInfo>)method.CreateDelegate(typeof(Func<DamageInfo, DamageInfo>));
	}

	#region healing
	/// <summary>
	/// Both attributes apply this one manipulator, to HealingWard.HealOccupants and to
	/// HealthPickup.OnTriggerStay.
	/// </summary>
	[Hook(typeof(HealingWard), nameof(HealingWard.HealOccupants))]
	[Hook(typeof(HealthPickup), nameof(HealthPickup.OnTriggerStay))]
	static void Track_IL_HealingWard_HealOccupants(ILContext il)
	{
		ILCursor c = new(il);
		if(c.TryGotoNext(a => a.MatchCallOrCallvirt<HealthComponent>(nameof(HealthComponent.Heal))))
		{
			// Inserted before the first Heal call only. This is pushed and then consumed by the
			// delegate, so Heal's arguments stay untouched.
			c.Emit(OpCodes.Ldarg_0);
			c.EmitDelegate(func);
		}
		else
		{
			log.LogErrorCaller(c, "HealingWard");
		}

		//for some reason this doesn't work in Postfix
		void func(Component self)
		{
			// Without a ProcComponent, healIndex keeps whatever it held before this call.
			if(self.TryGetComponent(out ProcComponent proc))
				HCHeal.healIndex = proc.index;
		}
	}

	[Hook(typeof(CharacterBody), nameof(CharacterBody.RemoveBuffInternal))]
	static void Medkit_IL_CharacterBody_RemoveBuff(ILContext il)
	{
		ILCursor c = new(il);
		// The Heal search starts at the MedkitHeal buff load; if that load is not found, no Heal
		// call here is tagged.
		if(c.TryGoToLdsfld(typeof(RoR2Content.Buffs), nameof(RoR2Content.Buffs.MedkitHeal)))
			c.FindHealAndTrack(RoR2Item, nameof(RoR2Content.Items.Medkit), false);
	}

	[Hook(typeof(MushroomVoidBehavior), nameof(MushroomVoidBehavior.FixedUpdate))]
	static void WeepingFungus_IL_MushroomVoidBehavior_FixedUpdate(ILContext il)
	{
		// Tags the first HealFraction call in the method, searching from its start.
		il.IL_FindHealFractionAndTrack(DLC1Item, nameof(DLC1Content.Items.MushroomVoid));
	}

	[Hook(typeof(EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse.HealPulse), nameof(EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse.HealPulse.HealTarget))]
	static void LeptonDaisy_IL_HealPulse_HealTarget(ILContext il)
	{
		il.IL_FindHealFractionAndTrack(RoR2Item, nameof(RoR2Content.Items.TPHealingNova));
	}

	[Hook(typeof(SiphonNearbyController), nameof(SiphonNearbyController.Tick))]
	static void MiredUrn_IL_SiphonNearbyController_Tick(ILContext il)
	{
		// Each pass makes its own cursor at the method start, so heal tagging and DamageInfo
		// sourcing search independently.
		il.IL_FindHealAndTrack(RoR2Item, nameof(RoR2Content.Items.SiphonOnLowHealth));
		il.IL_AddSourceToAttack<DamageInfo>(RoR2Item, nameof(RoR2Content.Items.SiphonOnLowHealth));
	}
	#endregion

	[Hook(typeof(Items.ShockNearbyBodyBehavior), nameof(Items.ShockNearbyBodyBehavior.FixedUpdate))]
	static void TeslaCoil_IL_ShockNearbyBodyBehavior_FixedUpdate(ILContext il)
	{
		il.IL_AddSourceToAttack<LightningOrb>(RoR2Item, nameof(RoR2Content.Items.ShockNearby));
	}

	[Hook(typeof(HealthComponent), nameof(HealthComponent.ServerFixedUpdate))]
	static void NkuhanasOpinion_IL_HealthComponent_ServerFixedUpdate(ILContext il)
	{
		// DevilOrb is credited to NovaOnHeal here and to SprintWisp in the next hook, because each
		// hook patches only its own method.
		il.IL_AddSourceToAttack<DevilOrb>(RoR2Item, nameof(RoR2Content.Items.NovaOnHeal));
	}

	[Hook(typeof(Items.SprintWispBodyBehavior), nameof(Items.SprintWispBodyBehavior.Fire))]
	static void LittleDisciple_IL_SprintWispBodyBehavior_Fire(ILContext il)
	{
		il.IL_AddSourceToAttack<DevilOrb>(RoR2Item, nameof(RoR2Content.Items.SprintWisp));
	}

	[Hook(typeof(EntityStates.DroneWeaponsChainGun.FireChainGun), nameof(EntityStates.DroneWeaponsChainGun.FireChainGun.OnEnter))]
	static void DroneParts_IL_ChainGunOrb_OnArrival(ILContext il)
	{
		// Drone parts are credited from two methods: chain gun orbs on entering FireChainGun, and
		// micro missile orbs on enemy hit.
		il.IL_AddSourceToAttack<ChainGunOrb>(DLC1Item, nameof(DLC1Content.Items.DroneWeapons));
	}

	[Hook(typeof(DroneWeaponsBoostBehavior), nameof(DroneWeaponsBoostBehavior.OnEnemyHit))]
	static void DroneParts_IL_DroneWeaponsBoostBehavior_OnEnemyHit(ILContext il)
	{
		il.IL_AddSourceToAttack<MicroMissileOrb>(DLC1Item, nameof(DLC1Content.Items.DroneWeapons));
	}

	[Hook(typeof(RoR2.AmmoPickup), nameof(RoR2.AmmoPickup.OnTriggerStay))]
	static void Bandolier_IL_AmmoPickup_OnTriggerStay(ILContext il)
	{
		ILCursor c = new(il);
		if(c.TryGotoNext(a => a.MatchCallOrCallvirt<SkillLocator>(nameof(SkillLocator.ApplyAmmoPack))))
		{
			// Dup copies the SkillLocator that ApplyAmmoPack is about to receive, and the delegate
			// consumes the copy.
			c.Emit(OpCodes.Dup);
			c.EmitDelegate(func);
		}
		else
			log.error("IL error for Bandolier");

		void func(SkillLocator skillLocator)
		{
			// A success counts only if the collector's master is tracked and has an effective
			// Bandolier count above zero.
			if(Utils.TryGetTrackedInventory(skillLocator.GetComponent<CharacterBody>().master, false, out var track) && track.inventory.GetItemCountEffective(RoR2Content.Items.Bandolier.itemIndex) > 0)
				track.AddSuccess(RoR2Content.Items.Bandolier);
		}
	}

	[Hook(typeof(MoneyPickup), nameof(MoneyPickup.OnTriggerStay))]
	static void GhorsTome_IL_MoneyPickup_OnTriggerStay(ILContext il)
	{
		ILCursor c = new(il);
		if(c.TryGotoNext(a => a.MatchLdarg(0), a => a.MatchLdfld<MoneyPickup>(nameof(MoneyPickup.goldReward))))
		{
			// Dup copies the TeamIndex on top of the stack, then this and goldReward are pushed.
			// The delegate consumes all three, leaving the original TeamIndex for the game's code.
			c.Emit(OpCodes.Dup);
			c.Emit(OpCodes.Ldarg_0);
			c.Emit(OpCodes.Ldarg_0);
			c.Emit<MoneyPickup>(OpCodes.Ldfld, nameof(MoneyPickup.goldReward));
			c.EmitDelegate(func);
		}
		else
			log.error("IL error for Ghors Tome");

		void func(TeamIndex teamIndex, MoneyPickup self, int goldReward)
		{
			// Pickups without a ProcComponent, or whose index is none, credit nobody.
			if(!self.TryGetComponent(out ProcComponent proc) || proc.index.isNone)
				return;
			//if a player gets gold and has Ghor's Tome and the Experience, both of them will be tracked
			//if no one has either, don't track at all
			foreach(TeamComponent member in TeamComponent.GetTeamMembers(teamIndex))
			{
				// Each team member holding the indexed item is credited the full reward: a 25 gold
				// reward with two holders adds 25 to each.
				if(Utils.TryGetTrackedInventory(member.body.master, false, out var track) && Utils.HasIndex(track.inventory, proc.index))
					track.AddGold(proc.index, goldReward);
			}
		}
	}

	[Hook(typeof(EntityStates.CaptainDefenseMatrixItem.DefenseMatrixOn), nameof(EntityStates.CaptainDefenseMatrixItem.DefenseMatrixOn.DeleteNearbyProjectile))]
	static void Microbots_IL_DefenseMatrixOn_DeleteNearbyProjectile(ILContext il)
	{
		ILCursor c = new(il);
		// Inserted before EntityState.Destroy. Each call counts one CaptainDefenseMatrix success
		// for the attached body's master.
		if(c.TryGotoNext(a => a.MatchCallOrCallvirt<EntityState>(nameof(EntityState.Destroy))))
		{
			c.Emit(OpCodes.Ldarg_0); //this
			c.EmitDelegate(func);
		}
		else
			log.error("Failed IL for Microbots\n" + c);

		//it's fine if this isn't the server because the proc is tracked in On_MicrobotsProjectileDeflect
		void func(EntityStates.CaptainDefenseMatrixItem.DefenseMatrixOn self)
		{
			if(Utils.TryGetTrackedInventory(self.attachedBody.master, true, out var track))
				track.AddSuccess(RoR2Content.Items.CaptainDefenseMatrix);
		}
	}

	[Hook(typeof(Items.RandomlyLunarUtils), nameof(Items.RandomlyLunarUtils.CheckForLunarReplacement), typeof(UniquePickup), typeof(Xoroshiro128Plus))]
	static void Eulogy_IL_RandomlyLunarUtils_CheckForLunarReplacement(ILContext il)
	{
		//this is called for both list of players and single one
		ILCursor c = new(il);
		// The attempt delegate sits before the random draw and neither takes nor leaves stack
		// values, so the RNG instance stays in place and every roll counts.
		if(c.TryGotoNext(a => a.MatchCallOrCallvirt<Xoroshiro128Plus>("get_nextNormalizedFloat")))
		{
			c.EmitDelegate(AddEulogyAttempt);
			// The success delegate goes just after the first bge or bge.un, on the fall-through
			// path. If this search fails, the attempt patch remains and the error below is still
			// logged.
			if(c.TryGotoNext(MoveType.After, a => a.MatchBgeUn(out _) || a.MatchBge(out _)))
			{
				c.EmitDelegate(AddEulogySuccess);
				return;
			}
		}
		log.error($"Failed IL hook Eulogy\n{c}");
	}

	/// <summary>
	/// Adds one attempt to every player team member whose tracked inventory holds RandomlyLunar, so
	/// three such players get three attempts from a single roll.
	/// </summary>
	static void AddEulogyAttempt()
	{
		foreach(TeamComponent member in TeamComponent.GetTeamMembers(TeamIndex.Player))
		{
			if(Utils.TryGetTrackedInventory(member.body.master, false, out var track) && Utils.HasItem(track.inventory, DLC1Content.Items.RandomlyLunar.itemIndex))
				track.AddAttempt(DLC1Content.Items.RandomlyLunar);
		}
	}

	/// <summary>
	/// Credits a success to the same set of players that AddEulogyAttempt selects.
	/// </summary>
	static void AddEulogySuccess()
	{
		foreach(TeamComponent member in TeamComponent.GetTeamMembers(TeamIndex.Player))
		{
			if(Utils.TryGetTrackedInventory(member.body.master, false, out var track) && Utils.HasItem(track.inventory, DLC1Content.Items.RandomlyLunar.itemIndex))
				track.AddSuccess(DLC1Content.Items.RandomlyLunar);
		}
	}

	//this is needed because IL hooks from two tests get applied even if the methods are different and that triggers twice for one test - maybe
	[Hook]
	static void GenericEulogy()
	{
		// Registers the same manipulator on the generic overload closed over List<UniquePickup>.
		HookManager.Hook(new Action<List<UniquePickup>, Xoroshiro128Plus>(Items.RandomlyLunarUtils.CheckForLunarReplacementUniqueArray<List<UniquePickup>>), new ILContext.Manipulator(Eulogy_IL_RandomlyLunarUtils_CheckForLunarReplacement));
	}

	[Hook(typeof(Util), nameof(Util.TryToCreateGhost))]
	static void HappiestMask_IL_Util_TryToCreateGhost(ILContext il)
	{
		ILCursor c = new(il);
		//bodyInstance.GetComponents<IOnKilledOtherServerReceiver>()
		if(c.TryGotoNext(a => a.MatchCallOrCallvirt<CharacterMaster>(nameof(CharacterMaster.GetBody))) && c.TryGotoNext(a => a.MatchCallOrCallvirt<Component>(nameof(Component.GetComponents))))
		{
			// Dup copies the component that GetComponents is called on, and the delegate consumes
			// the copy.
			c.Emit(OpCodes.Dup);
			c.EmitDelegate(func);
		}
		else
			log.error($"Failed to IL hook Happiest Mask\n{c}");

		// Every call adds a new MinionComponent indexed GhostOnKill to the body's object.
		void func(Component body) => body.gameObject.AddComponent<MinionComponent>().index = RoR2Content.Items.GhostOnKill;
	}

	[Hook(typeof(GhostUtilitySkillState), nameof(GhostUtilitySkillState.FixedUpdate))]
	static void Strides_IL_GhostUtilitySkillState_FixedUpdate(ILContext il)
	{
		// Keyed by TypeSkill and Utility rather than by an item.
		il.IL_FindHealFractionAndTrack(TypeSkill, "Utility");
	}

	[Hook(typeof(Items.ImmuneToDebuffBehavior), nameof(Items.ImmuneToDebuffBehavior.TryApplyOverride))]
	static void BensRaincoat_IL_ImmuneToDebuffBehavior_TryApplyOverride(ILContext il)
	{
		// Credits the barrier granted in TryApplyOverride; the wrapper further down counts
		// attempts and successes on the same method.
		new ILCursor(il).FindBarrierAndTrack(DLC1Item, nameof(DLC1Content.Items.ImmuneToDebuff), false);
	}

	[Hook(typeof(EntityStates.Headstompers.HeadstompersFall), nameof(EntityStates.Headstompers.HeadstompersFall.DoStompExplosionAuthority))]
	static void HeadStompers_IL_HeadstompersFall_DoStompExplosionAuthority(ILContext il)
	{
		il.IL_AddSourceToAttack<BlastAttack>(RoR2Item, nameof(RoR2Content.Items.FallBoots));
	}

	[Hook(typeof(MeteorAttackOnHighDamageBodyBehavior), nameof(MeteorAttackOnHighDamageBodyBehavior.DetonateRunicLensMeteor))]
	static void RunicLens_IL_MeteorAttackOnHighDamageBodyBehavior_DetonateRunicLensMeteor(ILContext il)
	{
		ILCursor c = new(il);
		if(c.TryGotoNext(MoveType.After, a => a.MatchNewobj<BlastAttack>()))
		{
			// Dup copies the new BlastAttack, and the final stfld consumes that copy, so the
			// attack stays on the stack for the game's code.
			c.Emit(OpCodes.Dup);
			c.Emit(OpCodes.Ldarg_0);
			c.Emit<BaseItemBodyBehavior>(OpCodes.Callvirt, "get_body");
			c.Emit<CharacterBody>(OpCodes.Ldfld, nameof(CharacterBody.runicLensDamageInfo));
			c.Emit<DamageInfo>(OpCodes.Ldfld, nameof(DamageInfo.source_inflictor)); //source_inflictor from CharacterBody.RunicLensUpdateVariables
			c.Emit<BlastAttack>(OpCodes.Stfld, nameof(BlastAttack.source_inflictor));
		}
		else
			log.LogErrorCaller(c, "Runic Lens");
	}

	[Hook(typeof(ShrineChanceBehavior), nameof(ShrineChanceBehavior.AddShrineStack))]
	static void PrayerBeads_IL_ShrineChanceBehavior_AddShrineStack(ILContext il)
	{
		ILCursor c = new(il);
		// MatchStloc overwrites this with the index of the local that receives the CharacterBody.
		int bodyIndex = 1;
		// All three searches must succeed in order: the GetComponent<CharacterBody> store, then
		// the ExtraShrineItem load, then the roll check.
		if(c.TryGotoNext(
			a => a.MatchCallOrCallvirt(ILExtensions.MakeGenericGetComponentC<CharacterBody>()),
			a => a.MatchStloc(out bodyIndex)) &&
			c.TryGotoNext(
				a => a.MatchLdsfld(DLC2Item, nameof(DLC2Content.Items.ExtraShrineItem))) &&
			c.TryGotoNext(ILCheckRoll))
		{
			// The attempt is counted just before the roll check, so every roll by a tracked body
			// counts.
			c.Emit(OpCodes.Ldloc, bodyIndex);
			c.EmitDelegate(func);
			// The success is counted where chanceDollDropTable is loaded. If that load is missing,
			// the attempt patch remains and drop is logged.
			if(c.TryGotoNext(a => a.MatchLdfld(typeof(ShrineChanceBehavior), nameof(ShrineChanceBehavior.chanceDollDropTable))))
			{
				c.Emit(OpCodes.Ldloc, bodyIndex);
				c.EmitDelegate(func2);
			}
			else
				log.LogErrorCaller(c, "drop");
		}
		else
			log.LogErrorCaller(c, "attempt");

		void func(CharacterBody body)
		{
			if(Utils.TryGetTrackedInventory(body.master, false, out var track))
				track.AddAttempt(DLC2Content.Items.ExtraShrineItem);
		}

		void func2(CharacterBody body)
		{
			if(Utils.TryGetTrackedInventory(body.master, false, out var track))
				track.AddSuccess(DLC2Content.Items.ExtraShrineItem);
		}
	}

	[Hook(typeof(PurchaseInteraction), nameof(PurchaseInteraction.OnInteractionBegin))]
	static void SaleStar_IL_PurchaseInteraction_OnInteractionBegin(ILContext il)
	{
		ILCursor c = new(il);
		// First throws when no local's type name matches CharacterBody, failing the whole
		// manipulator before any search.
		VariableDefinition character_body = il.Body.Variables.First(a => a.VariableType.Name == typeof(CharacterBody).Name);
		//ChestBehavior.BaseRollItemDropTable <- enabled before, good enough
		if(c.TryGotoNext(a => a.MatchStfld(typeof(ChestBehavior), nameof(ChestBehavior.dropCount))))
		{
			// Dup copies the new dropCount before it is stored, and the delegate consumes the copy
			// together with the body. The RouletteChestController store is patched only if it
			// follows.
			c.Emit(OpCodes.Dup);
			c.Emit(OpCodes.Ldloc, character_body);
			c.EmitDelegate(AddSaleStartProc);
			if(c.TryGotoNext(a => a.MatchStfld(typeof(RouletteChestController), nameof(RouletteChestController.dropCount))))
			{
				c.Emit(OpCodes.Dup);
				c.Emit(OpCodes.Ldloc, character_body);
				c.EmitDelegate(AddSaleStartProc);
			}
		}
		else
			log.LogErrorCaller(c, "sale star");

		void AddSaleStartProc(int bonusItems, CharacterBody body)
		{
			if(Utils.TryGetTrackedInventory(body.master, false, out var track))
			{
				// Drops beyond the first count as successes for both trackers, which are created
				// if absent: a dropCount of 3 adds 2 to each.
				track.ForceGetTracker(DLC2Content.Items.LowerPricedChests).AddSuccess((uint)(bonusItems - 1));
				track.ForceGetTracker(DLC2Content.Items.LowerPricedChestsConsumed).AddSuccess((uint)(bonusItems - 1));
			}
		}
	}

	[Hook(typeof(Items.JumpDamageStrikeBodyBehavior), nameof(Items.JumpDamageStrikeBodyBehavior.DischargeEffects))]
	static void FaradaySpur_IL_JumpDamageStrikeBodyBehavior_DischargeEffects(ILContext il)
	{
		il.IL_AddSourceToAttack<BlastAttack>(DLC3Item, "JumpDamageStrike");
	}

	[Hook(typeof(CharacterBody), nameof(CharacterBody.OnSkillCooldown))]
	static void EclipseLite_IL_CharacterBody_OnSkillCooldown(ILContext il)
	{
		ILCursor c = new(il);
		// Barrier granted through AddBarrierAuthority in OnSkillCooldown is credited to
		// BarrierOnCooldown.
		c.FindBarrierAuthorityAndTrack(DLC3Item, "BarrierOnCooldown", false);
	}

	[Hook(typeof(EntityStates.FriendUnit.FriendUnitLovesYou), nameof(EntityStates.FriendUnit.FriendUnitLovesYou.OnEnter))]
	static void Orphan_On_FriendUnitLovesYou_OnEnter(global::On.EntityStates.FriendUnit.FriendUnitLovesYou.orig_OnEnter orig, EntityStates.FriendUnit.FriendUnitLovesYou self)
	{
		// Orig runs first. The success is counted only on the server, and only if the unit's
		// master holds PhysicsProjectile.
		orig(self);
		if(NetworkServer.active && Utils.TryGetTrackedInventory(self.characterBody.master, true, out var track) && Utils.HasItem(track.inventory, DLC3Content.Items.PhysicsProjectile.itemIndex))
			track.AddSuccess(DLC3Content.Items.PhysicsProjectile);
	}

	//for reasons, this method is broken into dozens of methods and IL doesn't work there
	//In the stack trace, its above On_ItemCatalog_SetIndicesFromRefs
	[Hook]
	static void SubstandardDuplicator()
	{
		// Hooks the first declared ItemDef method, of any visibility and either static or
		// instance, whose name starts with <AttemptGrant> and contains HandleDuplicator. First
		// throws if none matches.
		HookManager.Hook(typeof(ItemDef).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).First(a => a.Name.StartsWith("<AttemptGrant>") && a.Name.Contains("HandleDuplicator")),
			new Action<Action<ItemIndex, CharacterBody, float>, ItemIndex, CharacterBody, float>(SubstandardDuplicator_On_ItemDef_HandleDuplicator));
	}

	static void SubstandardDuplicator_On_ItemDef_HandleDuplicator(Action<ItemIndex, CharacterBody, float> orig, ItemIndex itemToGrant, CharacterBody pickerBody, float count)
	{
		orig(itemToGrant, pickerBody, count);
		// The cast to uint drops the fraction, so a count of 2.5 credits 2.
		if(Utils.TryGetTrackedInventory(pickerBody.master, true, out var track))
			track.AddSuccess(DLC3Content.Items.Duplicator, (uint)count);
	}

	//this one is special
	//1. adding source to the debuff is done outside, which I didn't account for and so this is called multiple times per proc
	//2. it occasionally adds two stacks, no clue why
	//3. it happens twice - once for the player/body and once for the ally, it doesn't seem to evaluate on startup, but does every frame
	[Hook(typeof(RoR2.Items.ImmuneToDebuffBehavior), nameof(RoR2.Items.ImmuneToDebuffBehavior.TryApplyOverride))]
	static bool BensRaincoat_On_ImmuneToDebuffBehavior_TryApplyOverride(global::On.RoR2.Items.ImmuneToDebuffBehavior.orig_TryApplyOverride orig, CharacterBody body)
	{
		// Every call counts an attempt, and a success is counted only when orig returns true. The
		// result is passed back unchanged.
		bool result = orig(body);
		if(Utils.TryGetTrackedInventory(body.master, false, out var track))
		{
			track.AddAttempt(DLC1Content.Items.ImmuneToDebuff);
			if(result)
				track.AddSuccess(DLC1Content.Items.ImmuneToDebuff);
		}
		return result;
	}

	[Hook(typeof(Inventory), nameof(Inventory.AddInfusionBonus))]
	static void Infusion_On_Inventory_AddInfusionBonus(global::On.RoR2.Inventory.orig_AddInfusionBonus orig, Inventory self, uint value)
	{
		orig(self, value);
		// Uses the TrackedInventory component on the inventory itself rather than a master lookup.
		// A bonus of 3 adds three successes, and 0 adds none.
		if(self.TryGetComponent(out TrackedInventory track))
		{
			for(uint i = 0; i < value; ++i)
				track.AddSuccess(RoR2Content.Items.Infusion);
		}
	}

	[Hook(typeof(PrimarySkillShurikenBehavior), nameof(PrimarySkillShurikenBehavior.FireShuriken))]
	static void Shuriken_On_PrimarySkillShurikenBehavior_FireShuriken(global::On.RoR2.PrimarySkillShurikenBehavior.orig_FireShuriken orig, PrimarySkillShurikenBehavior self)
	{
		orig(self);
		// One attempt per FireShuriken call, counted after orig.
		if(Utils.TryGetTrackedInventory(self.body.master, true, out var track))
			track.AddAttempt(DLC1Content.Items.PrimarySkillShuriken);
	}

	[Hook(typeof(HealthComponent), nameof(HealthComponent.DoWarp))]
	static void UnstableTransmitter_On_HealthComponent_DoWarp(global::On.RoR2.HealthComponent.orig_DoWarp orig, HealthComponent self, GameObject attacker, CharacterBody attackerBody)
	{
		using ChainContext context = new(new ProcChain(DLC2Content.Items.TeleportOnLowHealth));
		// The using declaration disposes the ChainContext rooted at TeleportOnLowHealth when this
		// method exits, whether orig returns or throws, so it covers only this call.
		orig(self, attacker, attackerBody);
	}

	[Hook(typeof(TeleportOnLowHealthBehavior), nameof(TeleportOnLowHealthBehavior.TryProc), typeof(HealthComponent), typeof(int), typeof(bool))]
	static bool UnstableTransmitter_On_TeleportOnLowHealthBehavior_TryProc(global::On.RoR2.TeleportOnLowHealthBehavior.orig_TryProc orig, HealthComponent self, int itemCount, bool isFreeUse)
	{
		bool result = orig(self, itemCount, isFreeUse);
		// The && short-circuits, so the inventory is looked up only after a successful proc.
		if(result && Utils.TryGetTrackedInventory(self.body.master, true, out var track))
			track.AddSuccess(DLC2Content.Items.TeleportOnLowHealth);
		return result;
	}

	[Hook(typeof(CharacterBody), nameof(CharacterBody.RunicLensUpdateVariables))]
	static void RunicLens_On_CharacterBody_RunicLensUpdateVariables(global::On.RoR2.CharacterBody.orig_RunicLensUpdateVariables orig, CharacterBody self, Vector3 position, DamageInfo damageInfo, CharacterBody victimBody)
	{
		// The copy, not the caller's object, gets a source naming MeteorAttackOnHighDamage with
		// the current proc chain, and orig receives the copy.
		DamageInfo clone = clone_damageinfo(damageInfo);
		clone.source_inflictor = new(DLC2Content.Items.MeteorAttackOnHighDamage, CurrentContext.proc_chain);
		orig(self, position, clone, victimBody);
	}

	[Hook(typeof(Items.PhasingBodyBehavior), nameof(Items.PhasingBodyBehavior.TriggerEffect))]
	static void StealthKit_OnPhasingBodyBehavior_TriggerEffect(global::On.RoR2.Items.PhasingBodyBehavior.orig_TriggerEffect orig, Items.PhasingBodyBehavior self)
	{
		orig(self);
		// One Phasing success per TriggerEffect call, after orig runs.
		if(Utils.TryGetTrackedInventory(self.body.master, false, out var track))
			track.AddSuccess(RoR2Content.Items.Phasing);
	}
}

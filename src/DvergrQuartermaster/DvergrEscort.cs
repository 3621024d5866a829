/*
 * Turns cloned Dvergr creatures into hireable build pieces and runs their combat through Harmony
 * patches on the game's AI, inventory, projectile and player code. RegisterAll builds three
 * coin-priced pieces and gives each a DvergrBuildInvestment that holds the boss requirement. At
 * runtime the patched MonsterAI.UpdateAI hands control to UpdateBehavior. That method either
 * follows the employer or picks the nearest visible hostile and attacks it. The follow flag lives
 * in the networked ZDO and is flipped by an RPC that only the owner applies. The other patches
 * equip a cost-free staff, cut frost bursts short, keep escorts out of enemy and friendly-fire
 * checks, block skill gain, rewrite hover text and send dismissal through WorkshopExchange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DvergrQuartermaster
{
    internal sealed class DvergrEscort : MonoBehaviour, Interactable
    {
        /// <summary>
        /// ZDO key for the follow flag; reads default to true, so a newly placed mobile escort
        /// starts out following.
        /// </summary>
        const string FollowKey = "solrenia.dvergr.escort.follow";
        const string ToggleRpc = "Solrenia_DvergrEscortToggle";
        const string Crossbow = "Solrenia_DvergrCrossbowEscort";
        const string Frost = "Solrenia_DvergrFrostEscort";
        const string Ember = "Solrenia_DvergrEmberEscort";

        [SerializeField] bool mobile; [SerializeField] string staff;
        [SerializeField] float range; [SerializeField] float interval;
        ZNetView view; Humanoid body; MonsterAI brain; DvergrBuildInvestment investment;
        readonly List<Character> nearby = new(16);
        float nextCast; float finishFrostCast;
        /// <summary>
        /// Name hashes of the three following prefabs; IsMobile tests a prefab hash against them,
        /// so the stationary mages are never counted.
        /// </summary>
        static readonly int[] MobilePrefabs=[Crossbow.GetStableHashCode(),Frost.GetStableHashCode(),Ember.GetStableHashCode()];
        static readonly AccessTools.FieldRef<MonsterAI, Character> Target=AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        static readonly Action<MonsterAI, bool> SetAlerted=(Action<MonsterAI, bool>)AccessTools.Method(typeof(MonsterAI), "SetAlerted").CreateDelegate(typeof(Action<MonsterAI, bool>));
        static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack=AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwner=AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        /// <summary>
        /// Shallow-copy delegate, used so that LoadStaff edits a copy rather than the SharedData
        /// object the item first pointed to.
        /// </summary>
        static readonly Func<object, object> Copy=(Func<object, object>)AccessTools.Method(typeof(object), "MemberwiseClone").CreateDelegate(typeof(Func<object, object>));
        internal static bool IsMobile(int prefab)=>Array.IndexOf(MobilePrefabs, prefab) >= 0;
        bool Following { get => mobile && view && view.IsValid() && view.GetZDO().GetBool(FollowKey,true); }
        /// <summary>
        /// Hiring player's id, taken from the ZDO creator field; 0 when the view is missing or
        /// invalid.
        /// </summary>
        long Employer { get => view && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator) : 0; }
        /// <summary>
        /// Gate checked by interaction, RPC and AI: placement finished, not refunded, and the
        /// required boss beaten.
        /// </summary>
        bool Ready { get => view && view.IsValid() && !DvergrBuildInvestment.IsPlacementPending(view.GetZDO()) && !DvergrBuildInvestment.IsRefunded(view.GetZDO()) && investment.BossDefeated; }

        internal static void RegisterAll(Action<Piece, GameObject> icon)
        {
            // Clones the donor creature and sets its combat, piece and icon data. Entries with a
            // staff also need the Player prefab for its animator and the staff item; if any asset
            // is missing, only that entry is logged and skipped.
            void Register(string id,string name,string donorId,string staffId,GlobalKeys? boss,int price,float health,
                float distance,float cooldown,bool follows){
                var donor=DvergrContent.Find(donorId); var player=staffId==null?null:DvergrContent.Find("Player");
                var staffItem=staffId==null?null:DvergrContent.Find(staffId);
                if(!donor||(staffId!=null&&(!player||!staffItem))) {Debug.LogError($"[Dvergr Allies] Missing native combat assets for {name}.");return;}
                var prefab=DvergrContent.Clone(id,donor); var role=prefab.AddComponent<DvergrEscort>();
                role.mobile=follows;role.staff=staffId;role.range=distance;role.interval=cooldown;
                var humanoid=prefab.GetComponent<Humanoid>(); humanoid.m_health=health;humanoid.m_name=name;
                foreach(var drop in prefab.GetComponents<CharacterDrop>()) UnityEngine.Object.DestroyImmediate(drop);
                foreach(var talk in prefab.GetComponentsInChildren<NpcTalk>(true)) UnityEngine.Object.DestroyImmediate(talk);
                var ai=prefab.GetComponent<MonsterAI>();ai.m_aggravatable=false;ai.m_attackPlayerObjects=false;
                // View range is raised to at least the attack distance; stationary mages see in a
                // 180-degree arc.
                ai.m_alertRange=26;ai.m_viewRange=Mathf.Max(ai.m_viewRange,distance);if(!follows)ai.m_viewAngle=180;
                // A zero chase distance and disabled fleeing keep the AI from leaving its spot on
                // its own.
                ai.m_maxChaseDistance=0;ai.m_minAttackInterval=cooldown;ai.m_fleeIfHurtWhenTargetCantBeReached=false;
                ai.m_fleeIfLowHealth=0;
                var animator=prefab.GetComponentInChildren<Animator>(true);
                // Staff users take the player's animator controller and keep only the first
                // DvergerSuit default item plus the staff; First throws if no such item exists.
                if(staffItem){
                    animator.runtimeAnimatorController=player.GetComponentInChildren<Animator>(true).runtimeAnimatorController;
                    humanoid.m_defaultItems=[humanoid.m_defaultItems.First(item=>item.name.StartsWith("DvergerSuit",StringComparison.Ordinal)),staffItem];
                    humanoid.m_randomWeapon=[];humanoid.m_randomSets=[];
                }
                // Stationary mages have their horizontal position frozen, so they can only turn
                // and fall.
                if(!follows) prefab.GetComponent<Rigidbody>().constraints|=RigidbodyConstraints.FreezePositionX|RigidbodyConstraints.FreezePositionZ;
                var piece=prefab.AddComponent<Piece>(); var sign=DvergrContent.Find("sign").GetComponent<Piece>();
                piece.m_name=name;piece.m_description=follows?"Follows and protects the player who hires it. Use to switch between follow and hold.":"Holds this position and defends it with a staff.";
                // Any boss other than Bonemass gets the Moder text.
                if(boss.HasValue)piece.m_description+=boss==GlobalKeys.defeated_bonemass?" Defeat Bonemass to hire.":" Defeat Moder to hire.";
                piece.m_category=Piece.PieceCategory.Misc;
                // The price is paid in coins and, with m_recover false, is not returned as
                // materials on removal.
                piece.m_resources=[new(){m_resItem=DvergrContent.Find("Coins").GetComponent<ItemDrop>(),m_amount=price,m_recover=false}];
                piece.m_placeEffect=sign.m_placeEffect;piece.m_icon=sign.m_icon;piece.m_canBeRemoved=true;
                piece.m_clipEverything=true;piece.m_notOnTiltingSurface=true;
                var requirement=prefab.AddComponent<DvergrBuildInvestment>();
                if(boss!=null) requirement.RequireBoss(boss.Value,boss==GlobalKeys.defeated_bonemass?"Defeat Bonemass before hiring this Dvergr.":"Defeat Moder before hiring this Dvergr.");
                // Portraits are skipped with no graphics device. The copied model has every
                // MonoBehaviour stripped, is dressed for its role and passed to the icon callback,
                // and is destroyed in finally even if the callback throws.
                if(SystemInfo.graphicsDeviceType!=GraphicsDeviceType.Null){var portrait=UnityEngine.Object.Instantiate(animator.gameObject,prefab.transform,false);try{
                    portrait.name="Dvergr portrait";foreach(var behaviour in portrait.GetComponentsInChildren<MonoBehaviour>(true))UnityEngine.Object.DestroyImmediate(behaviour);
                    // StaffIceShards selects the frost look, StaffFireball the ember look, and no
                    // staff the crossbow look.
                    var equipment=donor.GetComponent<VisEquipment>();DvergrPresentation.Dress(portrait,equipment,staffId=="StaffIceShards"?DvergrPresentation.Role.FrostMage:staffId=="StaffFireball"?DvergrPresentation.Role.EmberMage:DvergrPresentation.Role.Guard);
                    icon(piece,portrait);
                }finally{UnityEngine.Object.DestroyImmediate(portrait);}}
                DvergrContent.AddHammerPiece(prefab);
            }
            // Arguments are price, health, range, cooldown and follows; the crossbow escort costs
            // 1800 coins, has 460 health, 25 m range and a 3.4 s cooldown, and needs no boss.
            Register(Crossbow,"Dvergr Crossbow Escort","Dverger",null,null,1800,460,25,3.4f,true);
            // Same combat stats as the stationary frost mage, but it follows and costs 3200
            // instead of 540.
            Register(Frost,"Dvergr Frost Escort","DvergerMageIce","StaffIceShards",GlobalKeys.defeated_bonemass,3200,560,20,4.5f,true);
            Register(Ember,"Dvergr Ember Escort","DvergerMageFire","StaffFireball",GlobalKeys.defeated_dragon,4200,560,23,5.1f,true);
        }

        void Awake(){ view=GetComponent<ZNetView>();body=GetComponent<Humanoid>();brain=GetComponent<MonsterAI>();investment=GetComponent<DvergrBuildInvestment>();
            // With an invalid view, footsteps are disabled and no RPC is registered.
            if(!view.IsValid()) {foreach(var step in GetComponentsInChildren<FootStep>(true))step.enabled=false;return;}
            // Only following escorts accept the toggle RPC.
            if(mobile)view.Register<ZDOID>(ToggleRpc,ToggleFollow);
        }
        public bool Interact(Humanoid user,bool hold,bool alt)
        {
            // A plain tap by the hiring player on a ready mobile escort; anything else is refused.
            if(hold||!mobile||user is not Player player||!Ready||player.GetPlayerID()!=Employer)return false;
            // The player's ZDOID travels with the RPC so the owner can check who sent it.
            view.InvokeRPC(ToggleRpc,player.GetZDOID()); DvergrPresentation.PlayNativeVoice(transform); return true;
        }
        public bool UseItem(Humanoid user,ItemDrop.ItemData item)=>false;
        void ToggleFollow(long sender,ZDOID playerId){
            // The owner accepts the toggle only if the ZDOID belongs to the sender and that player
            // is the employer, alive and within 4 m.
            if(!Ready||!view.IsOwner()||playerId.UserID!=sender||ZNetScene.instance.FindInstance(playerId)?.GetComponent<Player>() is not {} player||
                player.GetPlayerID()!=Employer||player.IsDead()||Vector3.Distance(player.transform.position,transform.position)>4)return;
            // Clearing alert and target stops an old target from carrying over into the new mode.
            view.GetZDO().Set(FollowKey,!Following); SetAlerted(brain,false); Target(brain)=null;
        }
        /// <summary>
        /// The return value decides whether the original UpdateAI runs: true only while following,
        /// so the game's AI does the pathing; false skips it.
        /// </summary>
        bool UpdateBehavior(float dt)
        {
            if(!Ready||!view.IsOwner())return false;
            // Re-applied on every owner update in case taming is lost.
            if(!body.IsTamed())body.SetTamed(true);
            // Ends a frost cast once the time set by EndFrostBurst has passed.
            if(finishFrostCast>0&&Time.time>=finishFrostCast){CurrentAttack(body)?.Stop();finishFrostCast=0;}
            var employer=Following?Player.GetPlayer(Employer):null;
            if(employer&&!employer.IsDead()&&!employer.IsTeleporting()){brain.SetFollowTarget(employer.gameObject);return true;}
            brain.SetFollowTarget(null);
            body.SetMoveDir(Vector3.zero);
            // No new target search during an attack or within 0.2 s of the last one.
            if(body.InAttack()||Time.time<nextCast)return false;nextCast=Time.time+.2f;
            // bestDistance holds the best squared distance, starting at range squared. With range 20
            // it starts at 400; a hostile at 10 m (100) beats one at 15 m (225), and anything
            // beyond 20 m is ignored.
            nearby.Clear();Character.GetCharactersInRange(transform.position,range,nearby);Character target=null;float bestDistance=range*range;
            foreach(var candidate in nearby){var distance=(candidate.transform.position-transform.position).sqrMagnitude;
                if(distance<bestDistance&&DvergrDefense.Hostile(candidate)&&brain.CanSeeTarget(candidate)){target=candidate;bestDistance=distance;}}
            // With no target, the alert is cleared as well.
            Target(brain)=target;SetAlerted(brain,target);if(!target)return false;
            var aim=target.GetCenterPoint()-body.GetCenterPoint();var flat=Vector3.ProjectOnPlane(aim,Vector3.up);
            // A target straight above or below gives no horizontal direction to turn to.
            if(flat.sqrMagnitude<.001f)return false;
            // Turns at up to 240 degrees per second toward the target.
            transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(flat),240*dt);
            body.SetLookDir(aim.normalized,.2f);
            // More than 12 degrees off: nextCast is reset so the next frame tries again without
            // waiting 0.2 s.
            if(Vector3.Angle(transform.forward,flat)>12){nextCast=Time.time;return false;}
            // Crossbow escorts choose a weapon; after a successful start, the next attempt waits
            // the full cooldown.
            if(string.IsNullOrEmpty(staff))body.EquipBestWeapon(target,null,null,null);if(body.StartAttack(target,false))nextCast=Time.time+interval;
            return false;
        }
        [HarmonyPatch(typeof(MonsterAI),nameof(MonsterAI.UpdateAI))]
        static class EscortMovement
        {
            /// <summary>
            /// Components without an escort run UpdateAI as usual.
            /// </summary>
            static bool Prefix(MonsterAI __instance,float dt)=>!__instance.TryGetComponent<DvergrEscort>(out var escort)||escort.UpdateBehavior(dt);
        }
        [HarmonyPatch(typeof(Humanoid),nameof(Humanoid.GiveDefaultItems))]
        static class LoadStaff
        {
            /// <summary>
            /// After default items are given, the staff gets copied shared and attack data with no
            /// eitr or stamina cost, frost staffs fire 4 bursts, and AI range and interval come
            /// from the role.
            /// </summary>
            static void Postfix(Humanoid __instance)
            {
                if(!__instance.TryGetComponent<DvergrEscort>(out var role)||string.IsNullOrEmpty(role.staff))return;
                var item=__instance.GetInventory().GetItem(role.staff,-1,true);if(item==null)return;
                var shared=(ItemDrop.ItemData.SharedData)Copy(item.m_shared);
                var attack=item.m_shared.m_attack.Clone();attack.m_attackEitr=0;attack.m_attackStamina=0;
                if(role.staff=="StaffIceShards")attack.m_projectileBursts=4;
                shared.m_attack=attack;shared.m_aiAttackRange=role.range;shared.m_aiAttackInterval=role.interval;item.m_shared=shared;
                __instance.EquipItem(item,false);
            }
        }
        [HarmonyPatch(typeof(Humanoid),nameof(Humanoid.OnAttackTrigger))]
        static class EndFrostBurst
        {
            static void Postfix(Humanoid __instance)
            {
                // Runs once per frost cast on the owner. With a 0.1 s burst interval and 4 bursts,
                // the attack is stopped 0.48 s after the trigger.
                if(!__instance.TryGetComponent<DvergrEscort>(out var escort)||escort.staff!="StaffIceShards"||!escort.view.IsOwner()||escort.finishFrostCast>0)return;
                if(CurrentAttack(__instance) is {} attack)escort.finishFrostCast=Time.time+attack.m_burstInterval*attack.m_projectileBursts+.08f;
            }
        }
        [HarmonyPatch(typeof(BaseAI),nameof(BaseAI.IsEnemy),new[]{typeof(Character),typeof(Character)})]
        static class FriendlyFaction
        {
            // The original check runs when neither side is an escort or when either side is
            // hostile; otherwise the pair is never enemies.
            static bool Prefix(Character a,Character b,ref bool __result){
                if(!a||!a.TryGetComponent<DvergrEscort>(out _))
                    if(!b||!b.TryGetComponent<DvergrEscort>(out _))return true;
                if(DvergrDefense.Hostile(a)||DvergrDefense.Hostile(b))return true;
                __result=false;return false;
            }
        }
        [HarmonyPatch(typeof(Projectile),"IsValidTarget")]
        static class ProtectFriendlyTargets
        {
            static bool Prefix(Projectile __instance,IDestructible destr,ref bool __result){
                // Escort projectiles cannot hit non-character objects or non-hostile characters;
                // all other projectiles use the original check.
                if(ProjectileOwner(__instance) is var owner&&owner&&owner.TryGetComponent<DvergrEscort>(out _)&&(destr is not Character target||!DvergrDefense.Hostile(target))){__result=false;return false;}return true;}
        }
        [HarmonyPatch(typeof(Character),nameof(Character.RaiseSkill))]
        static class NoEscortSkillProgression
        {
            static bool Prefix(Character __instance)=>!__instance.TryGetComponent<DvergrEscort>(out _);
        }
        [HarmonyPatch(typeof(Character),nameof(Character.GetHoverText))]
        static class EscortHover
        {
            static void Postfix(Character __instance,ref string __result)
            {
                // Shows only the name; the employer of a mobile escort also gets a prompt naming
                // the mode a use would switch to.
                if(!__instance.TryGetComponent<DvergrEscort>(out var escort))return;
                __result=__instance.GetHoverName();
                if(escort.mobile&&Player.m_localPlayer&&Player.m_localPlayer.GetPlayerID()==escort.Employer)
                    __result+=Localization.instance.Localize(escort.Following?"\n[<color=yellow><b>$KEY_Use</b></color>] Hold position":"\n[<color=yellow><b>$KEY_Use</b></color>] Follow me");
            }
        }
        [HarmonyPatch(typeof(Player),"RemovePiece")]
        static class DismissEscort
        {
            static bool Prefix(Player __instance,ref bool __result)
            {
                // Raycasts up to 50 m from the camera. The collider hit must be an escort, and the
                // hit point within 5 m of the player's eye; otherwise normal piece removal runs.
                var camera=GameCamera.instance;
                if(!camera||__instance!=Player.m_localPlayer||!Physics.Raycast(camera.transform.position,
                    camera.transform.forward,out var hit,50,LayerMask.GetMask("character","character_net","Default","static_solid","piece","piece_nonsolid","terrain","vehicle"))||
                    !hit.collider.TryGetComponent<DvergrEscort>(out var escort)||Vector3.Distance(hit.point,__instance.GetEyePoint())>5)return true;
                // Anyone may dismiss a stationary mage, but only the employer may dismiss a mobile
                // escort. In every case the original removal is skipped and false is returned, so
                // a refused attempt does nothing.
                if(!escort.mobile||escort.Employer==__instance.GetPlayerID())WorkshopExchange.BeginRemove(__instance,escort.view);__result=false;return false;
            }
        }
    }
}

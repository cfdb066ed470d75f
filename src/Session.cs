/*
 * Runs a host-authoritative session in which players on the monster team steer live enemies, and
 * all mod traffic travels over one Photon event code. The master client owns the team roster,
 * publishes it as room properties, validates every command, input and action packet against the
 * pilot's epoch, mob and sequence, and applies steering in LateUpdate. Other clients read the
 * roster from the room every frame and send requests to the master client. Update handles room
 * entry and exit, protocol checks, roster reconciliation, a monster rescan every 0.2 seconds, and
 * moving pilots off monsters that are gone or retreating. The retreat dictionaries are shared by
 * Retreat, the group methods and LateUpdate. Update and LateUpdate do nothing until Initialize
 * sets Owner.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
namespace RepoPvp;

/// <summary>
/// Registers with Photon in Initialize and unregisters in OnDisable, so OnEvent only receives
/// events while the component is enabled and initialized.
/// </summary>
public sealed class Session : MonoBehaviour, IOnEventCallback
{
 /// <summary>
 /// Set by Initialize and cleared by OnDisable only when it still points at the instance being
 /// disabled.
 /// </summary>
 internal static Session Current=null;
 /// <summary>
 /// Binds the non-public property getter to a delegate once, so SceneChanging can call it every
 /// frame without reflection.
 /// </summary>
 private static readonly System.Func<RunManager,bool> HandoffActive=(System.Func<RunManager,bool>)System.Delegate.CreateDelegate(typeof(System.Func<RunManager,bool>),AccessTools.PropertyGetter(typeof(RunManager),"SceneHandoffActive"));
 private static readonly AccessTools.FieldRef<RunManager,bool> Restarting=AccessTools.FieldRefAccess<RunManager,bool>("restarting");
 /// <summary>
 /// Every payload starts with the protocol string and a kind byte. The two room properties carry
 /// the roster snapshot and its clock, and they are always written together by Publish.
 /// </summary>
 private const byte EventCode=181;private const string StateProperty="rpvp.teams",ClockProperty="rpvp.clock";
 internal Plugin Owner;internal TeamRoster Teams{get;}=new();internal List<Monster> Monsters=new();internal string Notice="Choose your team in the lobby.";
 /// <summary>
 /// failureSince is -1 whenever no all-dead countdown is running. inRoomLast and hostLast detect
 /// edges between frames. wantsRole is kept so a join request can be replayed after entering a
 /// room.
 /// </summary>
 internal float NoticeUntil;private float failureSince=-1;private bool inRoomLast,hostLast,wantsRole,pendingRole,pendingViewAlignment;
 /// <summary>
 /// Maps a monster id to whether its retreat has been observed. Both true and false entries keep
 /// the monster out of Cycle candidates. A false entry stays until LateUpdate sees a retreat state.
 /// </summary>
 private readonly Dictionary<int,bool> retreating=new();
 /// <summary>
 /// Group members ordered to retreat whose destination has not been reported yet.
 /// </summary>
 private readonly HashSet<int> pendingGroupDestinations=new();
 /// <summary>
 /// The destination recorded for each group member. LateUpdate compares it with the live
 /// destination to tell whether the plan moved.
 /// </summary>
 private readonly Dictionary<int,Vector3> groupRetreatDestinations=new();
 /// <summary>
 /// Unscaled time at which each mob may use its special again. It is keyed by mob, so the cooldown
 /// stays with the creature rather than with the player.
 /// </summary>
 private readonly Dictionary<int,float> specialCooldown=new();
 private float nextScan,nextSend,compatibilityDeadline;
 /// <summary>
 /// A change in this count restarts the three-second grace period before compatibility is enforced.
 /// </summary>
 private int previousPlayerCount;
 /// <summary>
 /// The host keeps one entry per pilot actor. A client keeps only its own entry, under LocalActor.
 /// </summary>
 private readonly Dictionary<int,BalloonSample> balloonSamples=new();
 private float nextBalloonSample;
 /// <summary>
 /// sequence numbers input packets and actionSequence numbers action requests. SyncFocus resets
 /// both to zero whenever the focused pilot changes. Yaw and Pitch are the local look angles sent
 /// with input.
 /// </summary>
 private int sequence,actionSequence;internal float Yaw,Pitch;private MonsterView view;private TeamBodies bodies;private MonsterGhosts ghosts;
 /// <summary>
 /// Sent is the Photon server timestamp in milliseconds, or 0 offline. At is the local unscaled
 /// time when the sample was taken.
 /// </summary>
 private sealed class BalloonSample
 {
  internal int Mob,Epoch,Sent;
  internal BalloonState State;
  internal float Seconds,At;
 }
 /// <summary>
 /// Runs on the host only, at most every 0.25 seconds, and only for pilots on an EnemyBirthdayBoy.
 /// The host stores its own sample directly and sends each remote pilot an unreliable kind 8
 /// packet, because a newer one soon replaces a lost one.
 /// </summary>
 private void TickBalloons()
 {
  if(!IsHost||!Playing||Time.unscaledTime<nextBalloonSample)return;
  nextBalloonSample=Time.unscaledTime+0.25f;
  foreach(var pilot in Teams.Pilots)
  {
   var monster=MonsterFor(pilot);
   if(!(monster?.Controller is EnemyBirthdayBoy))continue;
   var state=BirthdayBalloons.Read(monster,out var left);
   int sent=PhotonNetwork.InRoom?PhotonNetwork.ServerTimestamp:0;
   balloonSamples[pilot.Actor]=new BalloonSample{Mob=pilot.Mob,Epoch=pilot.Epoch,State=state,Seconds=left,At=Time.unscaledTime,Sent=sent};
   if(pilot.Actor!=LocalActor&&PhotonNetwork.InRoom)PhotonNetwork.RaiseEvent(EventCode,new object[]{ControlRules.Protocol,(byte)8,pilot.Epoch,pilot.Mob,(byte)state,left,sent},new RaiseEventOptions{TargetActors=new[]{pilot.Actor}},SendOptions.SendUnreliable);
  }
 }
 /// <summary>
 /// Accepts only a packet about the local pilot's current mob and epoch, with a state byte of 0 to
 /// 4 and seconds between 0 and BirthdayBalloons.Recovery.
 /// </summary>
 private void ReceiveBalloons(int epoch,int mob,byte state,float seconds,int sent)
 {
  if(!IsLocalMonster||epoch!=Epoch||mob==0||mob!=MobId||state>4||!ControlRules.Finite(seconds)||seconds<0||seconds>BirthdayBalloons.Recovery)return;
  // Age in milliseconds is ServerTimestamp minus sent. A packet more than 250 ms in the future or
  // older than 1500 ms is dropped, and a small negative age counts as zero. The comparison sent
  // minus current.Sent rejects packets that are not newer, and it still works when the timestamp
  // wraps.
  int age=PhotonNetwork.ServerTimestamp-sent;if(age<-250||age>1500)return;age=Mathf.Max(0,age);if(balloonSamples.TryGetValue(LocalActor,out var current)&&current.Mob==mob&&current.Epoch==epoch&&sent-current.Sent<=0)return;
  // Removes the transit time. For example, 6.0 seconds sent 400 ms ago is stored as 5.6.
  balloonSamples[LocalActor]=new(){Mob=mob,Epoch=epoch,State=(BalloonState)state,Seconds=Mathf.Max(0,seconds-age/1000f),At=Time.unscaledTime,Sent=sent};
 }
 /// <summary>
 /// Shows "..." when there is no sample, when it belongs to another mob or epoch, or when it is
 /// older than 1.5 seconds, which is about six missed host ticks.
 /// </summary>
 internal string BalloonLabel()
 {
  if(!balloonSamples.TryGetValue(LocalActor,out var sample)||sample.Mob!=MobId||sample.Epoch!=Epoch||Time.unscaledTime-sample.At>1.5f)return "...";
  switch(sample.State)
  {
   case BalloonState.Ready:return "<color=#FFD465>READY</color>";
   case BalloonState.Cooldown:
    // Counts down locally between samples. For example, 5.6 sampled 0.3 seconds ago gives 5.3,
    // which rounds up to "6s". Once it reaches zero, the label falls back to "...".
    int seconds=Mathf.CeilToInt(Mathf.Max(0,sample.Seconds-(Time.unscaledTime-sample.At)));return seconds>0?seconds+"s":"...";
   case BalloonState.Placing:return "PLACING";
   case BalloonState.NoSpace:return "NEED SPACE";
   default:return "BUSY";
  }
 }
 /// <summary>
 /// When the local player has no pilot, this falls back to the roster's first pilot. Actor, MobId
 /// and Epoch can then describe another player, and they are 0 when the roster is empty.
 /// </summary>
 internal Pilot FocusedPilot=>Teams.Find(LocalActor)??Teams.First;internal int Actor=>FocusedPilot?.Actor??0;internal int MobId=>FocusedPilot?.Mob??0;internal int Epoch=>FocusedPilot?.Epoch??0;
 /// <summary>
 /// A linear search of the latest scan. It returns null when the pilot has no mob or the mob was
 /// not found in that scan.
 /// </summary>
 internal Monster Possessed=>MonsterFor(FocusedPilot);internal Monster MonsterFor(Pilot pilot)=>pilot==null?null:Monsters.Find(m=>m.Id==pilot.Mob);
 /// <summary>
 /// Offline, the capacity is computed as if the room had one player.
 /// </summary>
 internal bool HasRole(int actor){return Teams.Find(actor)!=null;}internal int MonsterCapacity=>TeamRoster.Capacity(PhotonNetwork.InRoom?PhotonNetwork.CurrentRoom.PlayerCount:1);
 /// <summary>
 /// Any possessed controller counts here, whether or not it can currently steer. SteersController
 /// returns CanSteer of the first match.
 /// </summary>
 internal bool OwnsController(Component controller)
 {
  foreach(var pilot in Teams.Pilots)if(MonsterFor(pilot)?.Controller==controller)return true;
  return false;
 }
 internal bool SteersController(Component controller)
 {
  foreach(var pilot in Teams.Pilots){var monster=MonsterFor(pilot);if(monster!=null&&monster.Controller==controller)return monster.CanSteer;}
  return false;
 }
 /// <summary>
 /// Matches either the controller or the navigation component, so navigation callbacks can also be
 /// traced back to a pilot.
 /// </summary>
 internal Pilot PilotFor(Component component)
 {
  foreach(var pilot in Teams.Pilots)
  {
   var monster=MonsterFor(pilot);
   if(monster!=null&&(monster.Controller==component||monster.Navigation==component))return pilot;
  }
  return null;
 }
 /// <summary>
 /// True only on the host during play, for a steerable possessed monster that either uses an
 /// automatic stance or is an EnemyValuableThrower.
 /// </summary>
 internal bool PlayerNavigation(EnemyNavMeshAgent navigation)
 {
  if(!IsHost||!Playing)return false;
  var monster=MonsterFor(PilotFor(navigation));
  return monster!=null&&monster.CanSteer&&(ControlRules.AutomaticStance(monster.Kind)||monster.Kind=="EnemyValuableThrower");
 }
 internal void ShowNotice(string message){Notice=message;NoticeUntil=Time.unscaledTime+5;}
 internal bool IsLocalMonster=>HasRole(LocalActor);
 /// <summary>
 /// Offline the local game is treated as host, and LocalActor is then 1.
 /// </summary>
 internal bool IsHost=>!PhotonNetwork.InRoom||PhotonNetwork.IsMasterClient;
 internal static int LocalActor=>PhotonNetwork.InRoom?PhotonNetwork.LocalPlayer.ActorNumber:1;
 internal static bool SceneChanging=>RunManager.instance&&(HandoffActive(RunManager.instance)||Restarting(RunManager.instance));
 internal static bool InArena=>RunManager.instance&&SemiFunc.RunIsArena();
 /// <summary>
 /// Requires a generated level that matches the run's current level, no scene change in progress,
 /// and none of the menu, lobby, shop or arena scenes.
 /// </summary>
 internal static bool InRound=>LevelGenerator.Instance&&LevelGenerator.Instance.Generated&&RunManager.instance&&!SceneChanging&&LevelGenerator.Instance.Level==RunManager.instance.levelCurrent&&GameDirector.instance&&!SemiFunc.MenuLevel()&&!SemiFunc.RunIsLobbyMenu()&&!SemiFunc.RunIsLobby()&&!SemiFunc.RunIsShop()&&!InArena;
 internal static bool Playing=>InRound&&(GameDirector.instance.currentState is GameDirector.gameState.Main or GameDirector.gameState.Run);
 internal MonsterView View=>view;
 internal bool OwnsBody(PlayerAvatar player)=>bodies!=null&&bodies.Owns(player);
 /// <summary>
 /// Teams are unlocked only in a menu or lobby level that is not the shop, with no scene change in
 /// progress, and only while bodies reports no avatar. Everywhere else they are locked.
 /// </summary>
 private bool TeamsLocked
 {
  get
  {
   if(RunManager.instance&&(SemiFunc.MenuLevel()||SemiFunc.RunIsLobby())&&!SemiFunc.RunIsShop()&&!SceneChanging)
    return bodies!=null&&bodies.HasAvatar;
   return true;
  }
 }
 internal bool CanChooseTeam=>!TeamsLocked&&RoomCompatible();
 /// <summary>
 /// Must be called once after the component is added. It sets Owner, which Update and LateUpdate
 /// check, and creates the view, body and ghost helpers.
 /// </summary>
 internal void Initialize(Plugin owner)
 {
  Owner=owner;Current=this;PhotonNetwork.AddCallbackTarget(this);
  view=new(this);bodies=new(this);ghosts=new();Owner.Report("Monster PvP runtime running.");
 }
 /// <summary>
 /// Restores the helpers and drops all per-scene monster, retreat, cooldown and balloon state. The
 /// next Update rescans immediately. On the host, every pilot is set to mob 0, and Update's Cycle
 /// reassigns them once the round is playing.
 /// </summary>
 internal void SceneChanged()
 {
  failureSince=-1;
  view?.Restore();
  bodies?.Restore();
  ghosts?.Restore();
  Monsters.Clear();retreating.Clear();pendingGroupDestinations.Clear();groupRetreatDestinations.Clear();specialCooldown.Clear();balloonSamples.Clear();nextScan=0;
  if(IsHost)foreach(Pilot pilot in Teams.Pilots)Assign(pilot,0);
 }
 /// <summary>
 /// Captures the current focus before importing, so SyncFocus can tell whether the imported roster
 /// changed it. Missing properties import as an empty roster with clock 0.
 /// </summary>
 private void ReadRoom()
 {
  if(!PhotonNetwork.InRoom)return;
  int actor=Actor,mob=MobId,epoch=Epoch;
  var properties=PhotonNetwork.CurrentRoom.CustomProperties;
  if(Teams.Import(properties[StateProperty] as int[]??System.Array.Empty<int>(),properties[ClockProperty] is int clock?clock:0))
   SyncFocus(actor,mob,epoch);
 }
 private void Update()
 {
  if(!Owner)return;
  bool inRoom=PhotonNetwork.InRoom;
  // On joining a room, the client starts a three-second grace period, publishes its protocol
  // version, reads the roster and replays any wanted role. On leaving, it clears the roster and
  // restores the body and view.
  if(inRoom!=inRoomLast){inRoomLast=inRoom;if(inRoom){compatibilityDeadline=Time.unscaledTime+3;PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable{["rpvp.version"]=ControlRules.Protocol});ReadRoom();pendingRole=wantsRole;}else{Teams.Clear();bodies.Restore();view.Restore();Notice="Choose your team in the lobby.";}}
  // A client mirrors the room every frame. When this client becomes host inside a room, it reads
  // the roster and clears every pilot's mob, so pilots reacquire monsters from this host's own
  // scan.
  if(!IsHost)ReadRoom();else if(!hostLast&&inRoom){ReadRoom();foreach(Pilot staleOwner in Teams.Pilots)Assign(staleOwner,0);}
  hostLast=IsHost;
  // The deferred join waits for a compatible room and is sent only if the player is not already on
  // the team, because kind 0 toggles membership.
  if(inRoom&&pendingRole&&RoomCompatible()){pendingRole=false;if(!HasRole(LocalActor))Send(0,true);}
  if(inRoom)
  {
   int players=PhotonNetwork.CurrentRoom.PlayerCount;
   if(players!=previousPlayerCount)
   {
    previousPlayerCount=players;
    compatibilityDeadline=Time.unscaledTime+3;
   }
   // After the grace period, an incompatible room makes the host dissolve the teams, notify each
   // former pilot and publish. A client clears its copy only when the host itself lacks the
   // matching version.
   if(Time.unscaledTime>=compatibilityDeadline&&!RoomCompatible())
   {
    if(IsHost&&Teams.Count>0)
    {
     foreach(var stale in Teams.Pilots)Notify(stale.Actor,"PvP disabled: every player needs the same Monster PvP protocol.");
     Teams.Clear();wantsRole=false;Publish();
    }
    else if(!IsHost&&Teams.Count>0&&!HostCompatible())
    {
     Teams.Clear();ShowNotice("PvP disabled: the current host needs Monster PvP.");
    }
   }
   if(IsHost)
   {
    // Reconcile gets the actors present, the capacity and the lock state, and returns the actors
    // whose team changed. Only those still in the room are notified.
    var changed=Teams.Reconcile(new HashSet<int>(PhotonNetwork.CurrentRoom.Players.Keys),MonsterCapacity,TeamsLocked);
    if(changed.Count>0)
    {
     foreach(int actor in changed)if(PhotonNetwork.CurrentRoom.Players.ContainsKey(actor))Notify(actor,"Party size changed. Survivor team selected.");
     Publish();
    }
   }
  }
  if(Application.isFocused&&Bindings.Pressed(Owner.RoleKey.Value)&&!ChatOpen())ToggleRole();
  // Monsters is rebuilt every 0.2 seconds and is empty outside play. A pending view alignment is
  // applied once the focused monster first appears in a scan.
  if(Time.unscaledTime>=nextScan)
  {
   nextScan=Time.unscaledTime+0.2f;
   Monsters=Playing?Monster.Find():new();
   if(pendingViewAlignment&&Possessed!=null&&IsLocalMonster){pendingViewAlignment=false;Yaw=Possessed.Eye.eulerAngles.y;Pitch=InitialPitch(Possessed);}
  }
  // Each frame the host honors retreat requests, clears mobs outside play, and moves pilots
  // forward when their monster is missing, unavailable or retreating.
  if(IsHost)foreach(Pilot pilot in Teams.Pilots)
  {
   var monsterForPilot=MonsterFor(pilot);
   if(monsterForPilot!=null&&monsterForPilot.RetreatRequested)Retreat(monsterForPilot.Enemy);
   if(!Playing){if(pilot.Mob!=0)Assign(pilot,0);}
   else if(MonsterFor(pilot)==null||!MonsterFor(pilot).Available||retreating.ContainsKey(pilot.Mob))Cycle(pilot,1);
  }
  bodies.Tick();
  CheckRoundFailure();
  TickBalloons();
  // Everything below applies only to a player on the monster team while the round is playing.
  if(!IsLocalMonster||!Playing)return;
  bool input=InputAllowed();
  if(input)
  {
   if(Bindings.Pressed(Owner.NextKey.Value))Send(1,true);if(Bindings.Pressed(Owner.PreviousKey.Value))Send(2,true);
   if(Bindings.Pressed(Owner.SpecialKey.Value))
   {
    // The special is requested with kind 6. The host runs it directly.
    if(IsHost)Special(LocalActor,Epoch,MobId);else Raise(new object[]{ControlRules.Protocol,(byte)6,Epoch,MobId},true);
   }
   if(Bindings.Pressed(Owner.PrimaryKey.Value))SendAction(ControlRules.Primary);
   if(Bindings.Pressed(Owner.SecondaryKey.Value))SendAction(ControlRules.Secondary);
  }
  // Uses 0.12 degrees per mouse unit. Yaw wraps into 0 to 360, so 355 plus a delta of 100 gives
  // 367, which becomes 7. Pitch is clamped to plus or minus 80.
  if(LookAllowed()){var mouse=Mouse.current;if(mouse!=null){var delta=mouse.delta.ReadValue();Yaw=Mathf.Repeat(Yaw+delta.x*.12f,360);Pitch=Mathf.Clamp(Pitch-delta.y*.12f,-80,80);}}
  var movement=input?ReadMovement():Vector2.zero;
  // Input goes out 30 times per second. The host applies it directly. Clients send an unreliable
  // kind 3 packet, because a newer one supersedes a lost one.
  if(Time.unscaledTime>=nextSend)
  {
   nextSend=Time.unscaledTime+1f/30;
   if(IsHost)ReceiveInput(LocalActor,Epoch,MobId,++sequence,movement.x,movement.y,Yaw,Pitch);
   else Raise(new object[]{ControlRules.Protocol,(byte)3,Epoch,MobId,++sequence,movement.x,movement.y,Yaw,Pitch},false);
  }
 }
 /// <summary>
 /// Only the host, when on the monster team with its own avatar held by bodies and not spectating,
 /// watches for a run where allPlayersDead is set and the death check is active. Any failed
 /// condition resets the timer.
 /// </summary>
 private void CheckRoundFailure()
 {
  RunManager manager=RunManager.instance;
  if(!IsHost||!IsLocalMonster||!Playing||!OwnsBody(PlayerAvatar.instance)||SpectateCamera.instance||!NativeActions.Read(manager,"runStarted",false)||NativeActions.Read(manager,"allPlayersDeadCheckDisabled",false)||!NativeActions.Read(manager,"allPlayersDead",false)||(DebugComputerCheck.instance&&!DebugComputerCheck.instance.DebugDisable&&DebugComputerCheck.instance.LevelDebug&&!DebugComputerCheck.instance.DeathLevelChange))
  {
   failureSince=-1;
   return;
  }
  // Any survivor that is still enabled cancels the buffered run change.
  if(GameDirector.instance.PlayerList.Count==0)
  {
   failureSince=-1;
   return;
  }
  // An empty list or any avatar that is not disabled cancels the countdown. The level only changes
  // after 4.5 seconds of scaled time in which every listed avatar stayed null or disabled.
  foreach(PlayerAvatar survivor in GameDirector.instance.PlayerList)
  {
   if(survivor&&!NativeActions.Read(survivor,"isDisabled",false))
   {
    failureSince=-1;
    return;
   }
  }
  if(failureSince<0)failureSince=Time.time;
  if(Time.time-failureSince<4.5f)return;
  failureSince=-1;
  manager.ChangeLevel(false,true,RunManager.ChangeLevelType.Normal);
 }
 /// <summary>
 /// Updates the retreat bookkeeping first, then host steering, then enforces bodies and ticks the
 /// view and ghosts, so the view reads positions that were already steered this frame.
 /// </summary>
 private void LateUpdate()
 {
  if(!Owner)return;
  foreach(Monster monster in Monsters)
  {
   if(!retreating.TryGetValue(monster.Id,out bool confirmed))continue;
   // While a group retreat has no destination yet, the member's GroupState is checked to see
   // whether the plan was superseded.
   if(pendingGroupDestinations.Contains(monster.Id)){GroupPlanChanged(monster.Kind,monster.GroupState);continue;}
   if(groupRetreatDestinations.TryGetValue(monster.Id,out Vector3 destination))
   {
    bool hasDestination=monster.TryGroupDestination(out Vector3 actualDestination);
    Vector3 location=monster.Body?monster.Body.transform.position:monster.Enemy.transform.position;
    // The destination counts as changed once it moves more than 0.1 units, since the squared
    // distance exceeds 0.01. The entry is cleared when the monster dies, or when it is available
    // and the retreat is complete.
    bool changed=hasDestination&&(actualDestination-destination).sqrMagnitude>.01f;
    bool finished=ControlRules.GroupRetreatComplete(monster.GroupState,monster.State,Vector3.Distance(location,destination),changed);
    if(!monster.Alive||(monster.Available&&finished)){retreating.Remove(monster.Id);groupRetreatDestinations.Remove(monster.Id);}
    continue;
   }
   // A monster still retreating, leaving or requesting a retreat is marked confirmed. A confirmed
   // entry is removed once the monster is available again, while an unconfirmed one stays.
   if(ControlRules.IsRetreat(monster.State)||monster.GroupState=="Leave"||monster.RetreatRequested)retreating[monster.Id]=true;
   else if(confirmed&&monster.Available)retreating.Remove(monster.Id);
  }
  if(IsHost&&Playing)
  {
   foreach(Pilot pilot in Teams.Pilots)
   {
    var current=MonsterFor(pilot);
    if(current==null)continue;
    if(current.RetreatRequested)Retreat(current.Enemy);
    // Retreat may have cycled this pilot onto another mob, so the monster is looked up again
    // before steering.
    current=MonsterFor(pilot);if(current==null)continue;
    if(!current.Available||retreating.ContainsKey(pilot.Mob))Cycle(pilot,1);
    else current.Steer(Time.unscaledTime-pilot.LastInputAt<=ControlRules.InputTimeout?new Vector2(pilot.MoveX,pilot.MoveY):Vector2.zero,pilot.Yaw,Time.deltaTime);
   }
  }
  bodies.Enforce();
  view.Tick();
  ghosts?.Tick();
 }
 /// <summary>
 /// Reads WASD directly. A diagonal is clamped to length 1, so (1,1) becomes about (0.707,0.707).
 /// </summary>
 private static Vector2 ReadMovement()
 {
  var keyboard=Keyboard.current;if(keyboard==null)return Vector2.zero;
  return Vector2.ClampMagnitude(new Vector2((keyboard.dKey.isPressed?1:0)-(keyboard.aKey.isPressed?1:0),(keyboard.wKey.isPressed?1:0)-(keyboard.sKey.isPressed?1:0)),1);
 }
 private static bool ChatOpen(){return ChatManager.instance&&!ChatManager.instance.StateIsInactive();}
 internal bool LookAllowed()
 {
  if(InputAllowed())return true;
  // When general input is blocked, mouse look is still allowed for an EnemySlowMouth in its
  // Attached, Puke or Detach states, provided no chat, menu or scene change is active.
  return Application.isFocused&&!ChatOpen()&&!MenuOpen()&&!SceneChanging&&Possessed?.Controller is EnemySlowMouth&&(Possessed.State=="Attached"||Possessed.State=="Puke"||Possessed.State=="Detach");
 }
 internal bool InputAllowed() { return Application.isFocused&&!ChatOpen()&&GameDirector.instance&&!GameDirector.instance.DisableInput&&!MenuOpen(); }
 internal static bool MenuOpen()
 {
  // The singleton's current page is the authoritative state.
  return MenuManager.instance&&AccessTools.Field(typeof(MenuManager),"currentMenuPage").GetValue(MenuManager.instance) is UnityEngine.Object page&&page;
 }
 /// <summary>
 /// wantsRole records the intended membership before the toggle is sent. On the host, Command
 /// overwrites it with the actual result.
 /// </summary>
 internal void ToggleRole()
 {
  if(TeamsLocked){ShowNotice("Teams are locked for this round. Change teams in the lobby.");return;}
  if(PhotonNetwork.InRoom&&!RoomCompatible()){ShowNotice("Every player needs Monster PvP. Allow a moment for joining players to load.");return;}
  wantsRole=!HasRole(LocalActor);Send(0,true);
 }
 private static bool HostCompatible()
 {
  return PhotonNetwork.InRoom&&PhotonNetwork.MasterClient.CustomProperties["rpvp.version"] is string version&&version==ControlRules.Protocol;
 }
 /// <summary>
 /// Offline this is true. In a room, every player needs a rpvp.version property exactly equal to
 /// ControlRules.Protocol.
 /// </summary>
 private static bool RoomCompatible()
 {
  if(!PhotonNetwork.InRoom)return true;
  foreach(Player player in PhotonNetwork.CurrentRoom.Players.Values)
  {
   string version=player.CustomProperties["rpvp.version"] as string;
   if(version==null||version!=ControlRules.Protocol)return false;
  }
  return true;
 }
 private void Send(byte kind,bool reliable)
 {
  if(IsHost)Command(LocalActor,kind);else Raise(new object[]{ControlRules.Protocol,kind},reliable);
 }
 private void Raise(object[] payload,bool reliable)
 {
  // All client requests go only to the master client.
  PhotonNetwork.RaiseEvent(EventCode,payload,new RaiseEventOptions{Receivers=ReceiverGroup.MasterClient},new SendOptions{Reliability=reliable});
 }
 private void SendAction(byte action)
 {
  // Action requests have their own counter, so they never collide with input sequence numbers.
  int request=++actionSequence;
  if(IsHost)ReceiveAction(LocalActor,Epoch,MobId,request,action,Yaw,Pitch);
  else Raise(new object[]{ControlRules.Protocol,(byte)7,Epoch,MobId,request,action,Yaw,Pitch},true);
 }
 internal bool ReceiveAction(int sender,int epoch,int mob,int request,byte action,float yaw,float pitch)
 {
  var pilot=Teams.Find(sender);var monster=MonsterFor(pilot);
  // The epoch and mob must match the sender's current pilot, so packets about an earlier
  // possession are ignored.
  if(!IsHost||!Playing||pilot==null||mob==0||epoch!=pilot.Epoch||mob!=pilot.Mob||monster==null||!ControlRules.ValidAction(action,yaw,pitch)||!ControlRules.NewSequence(request,pilot.LastActionSequence))return false;
  // The sequence is recorded before the 0.12-second rate limit, so a throttled request still uses
  // up its number and cannot be replayed.
  pilot.LastActionSequence=request;
  if(Time.unscaledTime<pilot.NextActionAt)return false;
  pilot.NextActionAt=Time.unscaledTime+.12f;
  if(!monster.CanAttack||retreating.ContainsKey(mob)){Notify(sender,"This creature cannot act right now.");return false;}
  pilot.Yaw=yaw;pilot.Pitch=pitch;
  bool performed;string message;
  // A throwing native action is logged and reported to the sender as a failed start, instead of
  // escaping into the event callback.
  try{performed=NativeActions.TryPerform(monster,action,yaw,pitch,out message);}
  catch(System.Exception error)
  {
   Owner.Error("Native action failed for "+monster.Kind+": "+error);
   Notify(sender,"This creature's action could not start.");
   return false;
  }
  Notify(sender,message);
  Owner.Report("Action: actor="+sender+" mob="+mob+" kind="+action+" performed="+performed+" "+message);
  return performed;
 }
 internal void Special(int sender,int epoch,int mob)
 {
  var pilot=Teams.Find(sender);var monster=MonsterFor(pilot);
  if(!IsHost||!Playing||pilot==null||epoch!=pilot.Epoch||mob!=pilot.Mob||monster==null)return;
  // Any attempt starts a 0.5-second cooldown. A successful special extends it to 8 seconds.
  if(specialCooldown.TryGetValue(mob,out float ready)&&Time.unscaledTime<ready){Notify(sender,"Relocation is recovering.");return;}
  specialCooldown[mob]=Time.unscaledTime+.5f;
  if(SpeciesControls.Special(monster,pilot.Yaw,out string message))specialCooldown[mob]=Time.unscaledTime+8f;
  Notify(sender,message);
 }
 private void Command(int sender,byte kind)
 {
  if(!IsHost)return;
  if(kind==0)
  {
   if(TeamsLocked){Notify(sender,"Teams are locked. Choose in the lobby.");return;}
   if(!RoomCompatible()){Notify(sender,"Every player needs Monster PvP before choosing teams.");return;}
   int actor=Actor,mob=MobId,epoch=Epoch;
   var result=Teams.Toggle(sender,MonsterCapacity);
   // The "Two players" message is used when the capacity is 0, and the one about a full team
   // otherwise.
   if(result==TeamChoice.Full){Notify(sender,MonsterCapacity==0?"Two players are needed for PvP.":"Monster team full.");return;}
   if(result==TeamChoice.Invalid)return;
   SyncFocus(actor,mob,epoch);Publish();
   if(sender==LocalActor)wantsRole=HasRole(LocalActor);
   return;
  }
  if(!Playing)return;
  // Kind 1 cycles forward and kind 2 backward, and only during play.
  if(kind==1||kind==2){var pilot=Teams.Find(sender);if(pilot!=null)Cycle(pilot,kind==1?1:-1);}
 }
 /// <summary>
 /// Candidates are available, not retreating, and not claimed by another actor. The pilot is
 /// reassigned only when ControlRules.Cycle picks a different mob.
 /// </summary>
 private void Cycle(Pilot pilot,int direction)
 {
  var candidates=new List<int>();
  foreach(Monster monster in Monsters)
   if(monster.Available&&!retreating.ContainsKey(monster.Id)&&!Teams.Claimed(monster.Id,pilot.Actor))candidates.Add(monster.Id);
  int next=ControlRules.Cycle(candidates,pilot.Mob,direction);
  if(next!=pilot.Mob)Assign(pilot,next);
 }
 /// <summary>
 /// The previous focus is captured first so SyncFocus can detect the change. When Teams.Assign
 /// rejects the change, nothing else happens. Otherwise the pilot's angles start from the monster's
 /// eye, or 0 when the monster was not scanned.
 /// </summary>
 internal void Assign(Pilot pilot,int id)
 {
  int actor=Actor,mob=MobId,epoch=Epoch;
  if(!Teams.Assign(pilot,id))return;
  Monster monster=MonsterFor(pilot);
  pilot.Yaw=monster==null?0:monster.Eye.eulerAngles.y;
  pilot.Pitch=monster==null?0:InitialPitch(monster);
  SyncFocus(actor, mob, epoch);Publish();Owner.Report("Possession: actor="+pilot.Actor+" mob="+id+" epoch="+pilot.Epoch+" "+(monster?.Name??"waiting"));
 }
 private void SyncFocus(int actor,int mob,int epoch)
 {
  // Nothing resets when the actor, mob and epoch are all unchanged.
  if(actor==Actor&&mob==MobId&&epoch==Epoch)return;
  sequence=actionSequence=0;
  Monster focused=Possessed;
  // A newly assigned monster may not be scanned yet; align the view once it appears.
  pendingViewAlignment=focused==null&&MobId!=0;
  Yaw=focused==null?0:focused.Eye.eulerAngles.y;Pitch=focused==null?0:InitialPitch(focused);
  view?.ResetEchoes();
 }
 /// <summary>
 /// For example, an eye x angle of 300 becomes -60, and 100 is clamped to 80.
 /// </summary>
 private static float InitialPitch(Monster monster)
 {
  // Eye euler angles wrap in 0..360. A horizontal up tilt is stored as
  // 350 degrees; preserve it rather than clamping that equivalent value off.
  return Mathf.Clamp(Mathf.DeltaAngle(0,monster.Eye.eulerAngles.x),-80,80);
 }
 /// <summary>
 /// The local player sees the notice directly. A remote actor gets a reliable kind 5 packet, and
 /// nothing is sent offline.
 /// </summary>
 private void Notify(int actor,string message){if(actor==LocalActor)ShowNotice(message);else if(PhotonNetwork.InRoom)PhotonNetwork.RaiseEvent(EventCode,new object[]{ControlRules.Protocol,(byte)5,message},new RaiseEventOptions{TargetActors=new[]{actor}},SendOptions.SendReliable);}
 private void Publish(){if(PhotonNetwork.InRoom&&PhotonNetwork.IsMasterClient)PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable{[StateProperty]=Teams.Snapshot(),[ClockProperty]=Teams.Clock});}
 /// <summary>
 /// Each payload shape is checked by exact length and element types. Kinds 4, 5 and 8 are accepted
 /// only from the master client. Kinds 0 to 3, 6 and 7 are handled only by the host, and only from
 /// senders present in the room.
 /// </summary>
 public void OnEvent(EventData photonEvent)
 {
  if(photonEvent.Code!=EventCode||photonEvent.CustomData is not object[] data||data.Length<2||data[0] as string!=ControlRules.Protocol||data[1] is not byte kind)return;
  // Notices longer than 180 characters are ignored.
  if(kind==5&&data.Length==3&&data[2] is string&&((string)data[2]).Length<=180&&PhotonNetwork.InRoom&&photonEvent.Sender==PhotonNetwork.MasterClient.ActorNumber){ShowNotice((string)data[2]);return;}
  // Sound echoes go only to that monster, not to every room member.
  if(kind==4&&data.Length==6&&IsLocalMonster&&PhotonNetwork.InRoom&&photonEvent.Sender==PhotonNetwork.MasterClient.ActorNumber&&data[2] is int echoEpoch&&data[3] is int echoMob&&data[4] is Vector3 source&&data[5] is int sentAt&&echoEpoch==Epoch&&echoMob==MobId)
  {float remaining=ControlRules.EchoRemaining(PhotonNetwork.ServerTimestamp,sentAt);if(remaining>0)view.Heard(source,remaining);return;}
  if(kind==8&&data.Length==7&&PhotonNetwork.InRoom&&photonEvent.Sender==PhotonNetwork.MasterClient.ActorNumber&&data[2] is int balloonEpoch&&data[3] is int balloonMob&&data[4] is byte state&&data[5] is float seconds&&data[6] is int sent){ReceiveBalloons(balloonEpoch,balloonMob,state,seconds,sent);return;}
  if(!IsHost||!PhotonNetwork.InRoom||!PhotonNetwork.CurrentRoom.Players.ContainsKey(photonEvent.Sender))return;
  if(data.Length==2&&kind<=2)Command(photonEvent.Sender,kind);
  else if(kind==6&&data.Length==4&&data[2] is int specialEpoch&&data[3] is int specialMob)Special(photonEvent.Sender,specialEpoch,specialMob);
  else if(kind==7&&data.Length==8&&data[2] is int actionEpoch&&data[3] is int actionMob&&data[4] is int request&&data[5] is byte action&&data[6] is float actionYaw&&data[7] is float actionPitch)ReceiveAction(photonEvent.Sender,actionEpoch,actionMob,request,action,actionYaw,actionPitch);
  else if(kind==3&&data.Length==9&&data[2] is int epoch&&data[3] is int mob&&data[4] is int seq&&data[5] is float x&&data[6] is float y&&data[7] is float yaw&&data[8] is float pitch)ReceiveInput(photonEvent.Sender,epoch,mob,seq,x,y,yaw,pitch);
 }
 /// <summary>
 /// Only stores the latest clamped input on the pilot. LateUpdate performs the actual steering.
 /// </summary>
 internal bool ReceiveInput(int sender,int epoch,int mob,int seq,float x,float y,float yaw,float pitch)
 {
  var pilot=Teams.Find(sender);if(!IsHost||!Playing||pilot==null||epoch!=pilot.Epoch||mob!=pilot.Mob||mob==0||!ControlRules.ValidInput(x,y,yaw,pitch)||!ControlRules.NewSequence(seq,pilot.LastInputSequence))return false;
  pilot.LastInputSequence=seq;
  var movement=Vector2.ClampMagnitude(new(x,y),1);
  pilot.MoveX=movement.x;pilot.MoveY=movement.y;pilot.Yaw=yaw;pilot.Pitch=pitch;pilot.LastInputAt=Time.unscaledTime;
  return true;
 }
 /// <summary>
 /// For each non-deaf pilot of the enemy, the host shows the full echo itself if it is the local
 /// focused pilot. Otherwise it sends a kind 4 packet stamped with the server time, so the receiver
 /// can subtract the transit delay.
 /// </summary>
 internal void Heard(Enemy enemy,Vector3 position,bool pathOnly)
 {
  if(NativeActions.SuppressEcho||pathOnly||!IsHost)return;
  foreach(Pilot pilot in Teams.Pilots)
  {
   Monster monster=MonsterFor(pilot);
   if(monster==null||monster.Enemy!=enemy||monster.Deaf)continue;
   if(IsLocalMonster&&pilot==FocusedPilot)view.Heard(position,ControlRules.EchoDuration);
   else if(PhotonNetwork.InRoom)PhotonNetwork.RaiseEvent(EventCode,new object[]{ControlRules.Protocol,(byte)4,pilot.Epoch,pilot.Mob,position,PhotonNetwork.ServerTimestamp},new RaiseEventOptions{TargetActors=new[]{pilot.Actor}},SendOptions.SendReliable);
  }
 }
 /// <summary>
 /// A group-controlled monster that has not despawned starts a retreat for its whole kind instead.
 /// Despawning clears any group tracking. The flag is true when the retreat is already evident, and
 /// false when it waits for LateUpdate to confirm it.
 /// </summary>
 internal void Retreat(Enemy enemy, bool despawned=false)
 {
  if(!IsHost||!enemy)return;Monster monster=Monsters.Find(item=>item.Enemy==enemy);if(monster==null)return;
  if(!despawned&&monster.GroupControlled){BeginGroupRetreat(monster.Kind);return;}
  if(despawned){pendingGroupDestinations.Remove(monster.Id);groupRetreatDestinations.Remove(monster.Id);}
  retreating[monster.Id]=despawned||ControlRules.IsRetreat(monster.State)||monster.GroupState=="Leave"||monster.RetreatRequested;
  // A submitted command is a request, not permission to keep possession
  // through the programmed leave. Immediately move that player elsewhere.
  foreach(Pilot pilot in Teams.Pilots)if(pilot.Mob==monster.Id)Cycle(pilot,1);
 }
 /// <summary>
 /// Rescans immediately so every living member of the kind is included, marks them unconfirmed and
 /// pending a destination, and moves their pilots elsewhere. With no pilots, Actor is 0 and nothing
 /// happens.
 /// </summary>
 internal void BeginGroupRetreat(string kind)
 {
  if(!IsHost||Actor==0)return;
  Monsters=Monster.Find();
  foreach(Monster monster in Monsters)if(monster.Kind==kind&&monster.Alive){retreating[monster.Id]=false;pendingGroupDestinations.Add(monster.Id);groupRetreatDestinations.Remove(monster.Id);}
  foreach(Pilot pilot in Teams.Pilots)if(MonsterFor(pilot)?.Kind==kind)Cycle(pilot,1);
 }
 /// <summary>
 /// Confirms each member that reports a destination and records that destination for LateUpdate's
 /// completion check.
 /// </summary>
 internal void GroupRetreatDestinationSet(string kind)
 {
  if(!IsHost||Actor==0)return;
  foreach(Monster monster in Monsters)
   if(monster.Kind==kind&&monster.Alive&&monster.TryGroupDestination(out Vector3 destination))
   {
    retreating[monster.Id]=true;
    pendingGroupDestinations.Remove(monster.Id);
    groupRetreatDestinations[monster.Id]=destination;
   }
 }
 internal void GroupPlanChanged(string kind,string state)
 {
  // When the group's new state supersedes the retreat, tracking is dropped for the whole kind,
  // except for members with their own retreat request.
  if(!IsHost||Actor==0||!ControlRules.GroupRetreatSuperseded(state))return;
  foreach(Monster monster in Monsters)
  {
   if(monster.Kind==kind&&!monster.RetreatRequested)
   {
    pendingGroupDestinations.Remove(monster.Id);groupRetreatDestinations.Remove(monster.Id);retreating.Remove(monster.Id);
   }
  }
 }
 /// <summary>
 /// A group member that has just spawned clears any tracking left on its id.
 /// </summary>
 internal void GroupSpawned(Enemy enemy)
 {
  if(!IsHost||!enemy)return;Monster spawned=new(enemy);
  if(!spawned.GroupControlled||spawned.State!="Spawn")return;
  pendingGroupDestinations.Remove(spawned.Id);groupRetreatDestinations.Remove(spawned.Id);retreating.Remove(spawned.Id);
 }
 /// <summary>
 /// Losing focus zeroes the stored movement of the local pilot. Clients already send zero movement
 /// while unfocused, because InputAllowed requires focus.
 /// </summary>
 private void OnApplicationFocus(bool focused){if(!focused){var active=Teams.Find(LocalActor);if(active!=null)active.MoveX=active.MoveY=0;}}
 /// <summary>
 /// Unregisters from Photon, disposes the view and restores bodies and ghosts. Current is cleared
 /// only if it still points at this instance.
 /// </summary>
 private void OnDisable(){PhotonNetwork.RemoveCallbackTarget(this);view?.Dispose();bodies?.Restore();ghosts?.Restore();if(Current==this)Current=null;}
}

// Stand-in for the host game's creature controllers, first half (EnemyAnimal .. EnemyHunter): each holds its state
// enum, its native setter, its vision callback and the fields, checks and per-frame steps the plug-in relies on.
// No AI decides by itself here: states change through the setters (the host's `ai` command, the plug-in, vision).
// An action once started plays out natively (timed follow-on states on CreatureBrain, see Game.Creatures2.cs).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Each controller changes state only through its own setter (UpdateState, SetState, StateSet, or
/// the Headman writing enemy.CurrentState), and those derived from CreatureBrain call Began() on
/// every change so that Step can later test Done(seconds) and chain a timed sequence, such as Gnome
/// NoticeDelay 0.5 s, then Notice 0.5 s, AttackMove 1 s, Attack 0.5 s, AttackDone 0.5 s and back to
/// Move. Most vision callbacks act only from calm states: they store the target from EnemyKit.Seen
/// and move to a notice or chase state. The Hunter reacts to investigate triggers instead of
/// vision. Cooldowns such as the laser, melee, head-grow and head-target timers are set inside
/// setters or checks and count down in Step, so the next attack or grab is gated until they reach
/// zero. The CeilingEye, Duck and Elsa derive from MonoBehaviour and have no timed follow-on
/// states.
/// </summary>
public class EnemyAnimal : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, GoToPlayer, PlayerNotice, WreakHavoc, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState == State.GoToPlayer) playerTarget = EnemyKit.Seen(this);
        if (currentState is not (State.Idle or State.Roam or State.Investigate)) return;
        playerTarget = EnemyKit.Seen(this);
        UpdateState(State.PlayerNotice);
    }

    // The notice turns into the charge; the havoc wears off.
    protected override void Step()
    {
        if (currentState == State.PlayerNotice && Done(1f)) UpdateState(State.GoToPlayer);
        else if (currentState == State.WreakHavoc && Done(2f)) UpdateState(State.Idle);
    }
}

public class EnemyBang : CreatureBrain
{
    public enum State { Spawn, Idle, Roam, FuseDelay, Fuse }
    public State currentState;
    public bool fuseActive;
    public int directorIndex = -1;
    public PlayerAvatar playerTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        Began();
        if (_state is State.FuseDelay or State.Fuse) fuseActive = true;
        else if (_state is State.Spawn or State.Idle) fuseActive = false;
    }

    // The lit fuse burns down, then the bang is over.
    protected override void Step()
    {
        if (currentState == State.FuseDelay && Done(1f)) UpdateState(State.Fuse);
        else if (currentState == State.Fuse && Done(2f)) UpdateState(State.Idle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.Roam) || fuseActive) return;
        playerTarget = EnemyKit.Seen(this);
        UpdateState(State.FuseDelay);
    }
}

public class EnemyBeamer : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, Seek, MeleeStart, Melee, AttackStart, Attack, AttackEnd, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;
    public Transform aimVerticalTransform;
    public Transform laserStartTransform;
    public Transform laserRayTransform;
    public float laserCooldown;
    public float laserCooldownTime = 6f;
    public Quaternion aimHorizontalTarget = Quaternion.identity;
    public Quaternion aimVerticalTarget = Quaternion.identity;

    protected override void Awake()
    {
        base.Awake();
        aimVerticalTransform = EnemyKit.Child(transform, "AimVertical", new Vector3(0f, 1.4f, 0f));
        laserStartTransform = EnemyKit.Child(aimVerticalTransform, "LaserStart", new Vector3(0f, 0f, 0.4f));
        laserRayTransform = EnemyKit.Child(aimVerticalTransform, "LaserRay", new Vector3(0f, 0f, 0.4f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        Began();
        if (_state == State.Attack) laserCooldown = laserCooldownTime;
    }

    // Close survivors get the melee swing; farther ones the laser, once it has cooled down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        var jump = GetComponent<EnemyJump>();
        if (currentState is not (State.Idle or State.Roam or State.Investigate or State.Seek) || jump && jump.jumping) return;
        playerTarget = EnemyKit.Seen(this);
        var distance = GetComponent<EnemyVision>().onVisionTriggeredDistance;
        if (distance < 2.5f) UpdateState(State.MeleeStart);
        else if (laserCooldown <= 0f) UpdateState(State.AttackStart);
        else if (currentState != State.Seek) UpdateState(State.Seek);
    }

    // A started swing or laser plays out, then the clown rests.
    protected override void Step()
    {
        if (laserCooldown > 0f) laserCooldown -= Time.deltaTime;
        if (currentState == State.MeleeStart && Done(0.5f)) UpdateState(State.Melee);
        else if (currentState == State.AttackStart && Done(1f)) UpdateState(State.Attack);
        else if (currentState == State.Attack && Done(2f)) UpdateState(State.AttackEnd);
        else if (currentState is State.Melee or State.AttackEnd && Done(1f)) UpdateState(State.Idle);
        if (currentState is not (State.AttackStart or State.Attack or State.AttackEnd)) return;
        if (playerTarget) aimHorizontalTarget = EnemyKit.FaceYaw(transform.position, playerTarget.transform.position);
        RotationLogic();
        VerticalAimLogic();
    }

    // Turns the body to the horizontal aim.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RotationLogic() { transform.rotation = aimHorizontalTarget; }

    // Tilts the laser head toward the target's eyes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VerticalAimLogic()
    {
        if (playerTarget)
        {
            var eye = playerTarget.PlayerVisionTarget && playerTarget.PlayerVisionTarget.VisionTransform
                ? playerTarget.PlayerVisionTarget.VisionTransform.position : playerTarget.transform.position;
            aimVerticalTarget = Quaternion.Euler(EnemyKit.Pitch(eye - aimVerticalTransform.position), 0f, 0f);
        }
        aimVerticalTransform.localRotation = aimVerticalTarget;
    }
}

public class EnemyBirthdayBoy : CreatureBrain
{
    public enum State
    {
        Idle, Roam, RoamFast, Sneak, Investigate, Wander, LookAround, SeekPlayer, CreepyStare, GoToPlayerAngry,
        GoToBalloonPlacement, PlaceBalloon, Attack
    }
    public State currentState;
    public PlayerAvatar playerTarget;
    public List<Transform> balloonSpawnPoints = new List<Transform>();
    public List<GameObject> balloons = new List<GameObject>();
    public bool SkipStateImpulse;
    public Quaternion rotationTarget = Quaternion.identity;
    private Vector3 lastPosition;

    protected override void Awake()
    {
        base.Awake();
        for (var i = 0; i < 4; i++)
            balloonSpawnPoints.Add(EnemyKit.Child(transform, "BalloonPoint" + i,
                new Vector3(i == 0 ? 1.2f : i == 1 ? -1.2f : 0f, 1.2f, i == 2 ? 1.2f : i == 3 ? -1.2f : 0f)));
        rotationTarget = transform.rotation;
        lastPosition = transform.position;
    }

    // Entering PlaceBalloon (with its impulse) ties a balloon to the first free point away from doors.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        Began();
        stateImpulse = !SkipStateImpulse;
        SkipStateImpulse = false;
        if (_state != State.PlaceBalloon || !stateImpulse) return;
        foreach (var index in GetNonCollidingBalloonSpawnPoints())
        {
            var point = balloonSpawnPoints[index].position;
            if (NearbyDoor(point)) continue;
            var balloon = new GameObject("Balloon");
            balloon.transform.position = point;
            balloon.AddComponent<SphereCollider>().radius = 0.3f;
            balloons.Add(balloon);
            break;
        }
    }

    public void UpdatePlayerTarget(PlayerAvatar _player) { playerTarget = _player; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.Roam or State.RoamFast or State.Wander or State.Investigate)) return;
        playerTarget = EnemyKit.Seen(this);
        UpdateState(State.CreepyStare);
    }

    // Indices of balloon points with no collider (other than the creature's own) within 0.4 m.
    public List<int> GetNonCollidingBalloonSpawnPoints()
    {
        var free = new List<int>();
        var parent = GetComponentInParent<EnemyParent>();
        for (var i = 0; i < balloonSpawnPoints.Count; i++)
        {
            var clear = true;
            foreach (var hit in Physics.OverlapSphere(balloonSpawnPoints[i].position, 0.4f, ~0, QueryTriggerInteraction.Ignore))
                if (hit.GetComponentInParent<EnemyParent>() != parent) { clear = false; break; }
            if (clear) free.Add(i);
        }
        return free;
    }

    // A door is any collider named "...door..." within 1.5 m.
    public bool NearbyDoor(Vector3 _position)
    {
        foreach (var hit in Physics.OverlapSphere(_position, 1.5f, ~0, QueryTriggerInteraction.Collide))
            if (hit.gameObject.name.ToLowerInvariant().Contains("door")) return true;
        return false;
    }

    // Placing the balloons takes a while, then the boy stands idle.
    protected override void Step()
    {
        RotationLogic();
        if (currentState == State.PlaceBalloon && Done(2f)) UpdateState(State.Idle);
    }

    // Faces the way it walks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RotationLogic()
    {
        var moved = transform.position - lastPosition;
        lastPosition = transform.position;
        moved.y = 0f;
        if (moved.sqrMagnitude > 1e-6f) rotationTarget = Quaternion.Euler(0f, EnemyKit.Yaw(moved), 0f);
        transform.rotation = rotationTarget;
    }
}

public class EnemyBombThrowerHead : MonoBehaviour { }

public class EnemyBombThrower : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, GotoPlayer, BackAwayPlayer, Melee, Attack, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;
    public EnemyBombThrowerHead head;
    public float meleeCooldown;
    public float headGrowTimer;

    protected override void Awake()
    {
        base.Awake();
        var part = EnemyKit.Child(transform, "Head", new Vector3(0f, 1.4f, 0f)).gameObject;
        EnemyKit.Shape(part);
        head = part.AddComponent<EnemyBombThrowerHead>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(State _state) { currentState = _state; Began(); }

    public void UpdatePlayerTarget(PlayerAvatar _player) { playerTarget = _player; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.Roam or State.Investigate)) return;
        playerTarget = EnemyKit.Seen(this);
        SetState(State.GotoPlayer);
    }

    // A strike or a throw plays out, then the thrower rests.
    protected override void Step()
    {
        if (meleeCooldown > 0f) meleeCooldown -= Time.deltaTime;
        if (headGrowTimer > 0f) headGrowTimer -= Time.deltaTime;
        if (currentState == State.Melee && Done(1f) || currentState == State.Attack && Done(1.5f)) SetState(State.Idle);
    }

    // Throws the grown head when the target stands 4-6 m away or the thrower is standing still.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AttackSetLogic()
    {
        if (!playerTarget || headGrowTimer > 0f || currentState is State.Melee or State.Attack) return false;
        var distance = EnemyKit.Distance(this, playerTarget);
        var agent = GetComponent<NavMeshAgent>();
        if ((distance < 4f || distance > 6f) && agent && agent.hasPath) return false;
        SetState(State.Attack);
        headGrowTimer = 10f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MeleeSetLogic()
    {
        if (!playerTarget || meleeCooldown > 0f || currentState is State.Melee or State.Attack || EnemyKit.Distance(this, playerTarget) > 2.5f)
            return false;
        meleeCooldown = 2f;
        SetState(State.Melee);
        return true;
    }
}

public class EnemyBowtie : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, PlayerNotice, Yell, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    // The notice turns into the yell, which dies down.
    protected override void Step()
    {
        if (currentState == State.PlayerNotice && Done(1f)) UpdateState(State.Yell);
        else if (currentState == State.Yell && Done(2f)) UpdateState(State.Idle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        var jump = GetComponent<EnemyJump>();
        if (currentState is not (State.Idle or State.Roam or State.Investigate) || jump && jump.jumping) return;
        playerTarget = EnemyKit.Seen(this);
        UpdateState(State.PlayerNotice);
    }
}

public class EnemyCeilingEye : MonoBehaviour
{
    public enum State { Idle, HasTarget, TargetLost }
    public State currentState;
    public PlayerAvatar targetPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        if (_state != State.HasTarget) targetPlayer = null;
    }

    // Holds the gaze of a survivor no other eye is holding.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        var seen = EnemyKit.Seen(this);
        if (currentState is not (State.Idle or State.TargetLost) || !seen) return;
        foreach (var other in Object.FindObjectsByType<EnemyCeilingEye>(FindObjectsSortMode.None))
            if (other != this && other.currentState == State.HasTarget && other.targetPlayer == seen) return;
        UpdateState(State.HasTarget);
        targetPlayer = seen;
    }
}

public class EnemyDuck : MonoBehaviour
{
    public enum State { Idle, Roam, Investigate, GoToPlayer, GoToPlayerUnder, GoToPlayerOver, AttackStart, ChaseTowards, ChaseNavmesh, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;
    public Quaternion rotationTarget = Quaternion.identity;
    public float chaseSpeed = 4f;
    private Vector3 lastPosition;

    private void Awake() { rotationTarget = transform.rotation; lastPosition = transform.position; }

    // In ChaseTowards the duck leaves the floor navigation and moves itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        var agent = GetComponent<NavMeshAgent>();
        if (agent) agent.enabled = _state != State.ChaseTowards;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.Roam or State.Investigate)) return;
        playerTarget = EnemyKit.Seen(this);
        UpdateState(State.GoToPlayer);
    }

    private void Update()
    {
        if (currentState == State.ChaseTowards) StateChaseTowards();
        RotationLogic();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateChaseTowards()
    {
        var target = playerTarget ? playerTarget.transform.position : transform.position;
        transform.position = Vector3.MoveTowards(transform.position, target, chaseSpeed * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RotationLogic()
    {
        var moved = transform.position - lastPosition;
        lastPosition = transform.position;
        moved.y = 0f;
        if (moved.sqrMagnitude > 1e-6f) rotationTarget = Quaternion.Euler(0f, EnemyKit.Yaw(moved), 0f);
        transform.rotation = rotationTarget;
    }
}

public class EnemyElsa : MonoBehaviour
{
    public enum State { IdleSmall, RoamSmall, InvestigateSmall, GoToPlayerSmall, GoToPlayerUnderSmall, TryTransformSmall }
    public State currentState;
    public PlayerAvatar playerTarget;
    public bool duckBucketActive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) { currentState = _state; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState is not (State.IdleSmall or State.RoamSmall or State.InvestigateSmall)) return;
        playerTarget = EnemyKit.Seen(this);
        UpdateState(State.GoToPlayerSmall);
    }
}

public class EnemyFloater : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, GoToPlayer, Sneak, ChargeAttack, Leave }
    public State currentState;
    public PlayerAvatar targetPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    // The charged telekinesis plays out.
    protected override void Step() { if (currentState == State.ChargeAttack && Done(2f)) UpdateState(State.Idle); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.Roam or State.Investigate)) return;
        targetPlayer = EnemyKit.Seen(this);
        UpdateState(State.GoToPlayer);
    }
}

public class EnemyGnome : CreatureBrain
{
    public enum State { Spawn, Idle, Move, AttackMove, NoticeDelay, Notice, MoveBack, Attack, MoveUnder, MoveOver, AttackDone }
    public State currentState;
    public PlayerAvatar playerTarget;
    public float attackCooldown;
    public int directorIndex = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        Began();
        if (_state == State.Attack) attackCooldown = 2f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.Move or State.AttackMove) || attackCooldown > 0f) return;
        playerTarget = EnemyKit.Seen(this);
        UpdateState(State.NoticeDelay);
    }

    // The noticed group attack plays out step by step, then the gnome moves on.
    protected override void Step()
    {
        if (attackCooldown > 0f) attackCooldown -= Time.deltaTime;
        if (currentState == State.NoticeDelay && Done(0.5f)) UpdateState(State.Notice);
        else if (currentState == State.Notice && Done(0.5f)) UpdateState(State.AttackMove);
        else if (currentState == State.AttackMove && Done(1f)) UpdateState(State.Attack);
        else if (currentState == State.Attack && Done(0.5f)) UpdateState(State.AttackDone);
        else if (currentState == State.AttackDone && Done(0.5f)) UpdateState(State.Move);
    }
}

public class EnemyHeadAnimationSystem : MonoBehaviour
{
    public Animator Animator;
    public int bites;
    public float lastBiteTime = float.NegativeInfinity;

    // The bite itself: counted and timed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChaseBiteTrigger()
    {
        bites++;
        lastBiteTime = Time.time;
        var parent = GetComponentInParent<EnemyParent>();
        Engine.Print((parent ? parent.name : name) + " bites");
    }
}

// The Headman: no state field of its own; its state is Enemy.CurrentState.
public class EnemyHeadController : CreatureBrain
{
    public EnemyHeadAnimationSystem AnimationSystem;
    public PlayerAvatar playerTarget;

    protected override void Awake()
    {
        base.Awake();
        AnimationSystem = EnemyKit.Child(transform, "HeadAnimation", new Vector3(0f, 1.2f, 0f)).gameObject.AddComponent<EnemyHeadAnimationSystem>();
    }

    public void UpdateState(EnemyState _state) { enemy.CurrentState = _state; Began(); }

    // The begun chase turns into the chase itself.
    protected override void Step() { if (enemy.CurrentState == EnemyState.ChaseBegin && Done(1f)) UpdateState(EnemyState.Chase); }

    // A chasing head keeps its new target; a calmer one begins the chase.
    public void OnVision()
    {
        var state = enemy.CurrentState;
        if (state is EnemyState.Chase or EnemyState.ChaseSlow) { playerTarget = EnemyKit.Seen(this); return; }
        if (state is not (EnemyState.LookUnder or EnemyState.Roaming or EnemyState.Idle or EnemyState.Investigate or EnemyState.Sneak)) return;
        playerTarget = EnemyKit.Seen(this);
        UpdateState(EnemyState.ChaseBegin);
    }
}

public class EnemyHeadGrabber : CreatureBrain
{
    public enum State
    {
        Idle, IdleBreaker, Roam, RoamFast, Investigate, InvestigateFast, GotoPlayer, GotoHead, GotoHeadOver, BackToNavmesh,
        GrabHead, ReleaseHead, Attack, Leave
    }
    public State currentState;
    public PlayerAvatar playerTarget;
    public PlayerDeathHead headTarget;
    public bool headTargetActive;
    public float headTargetCooldown;

    // Grabbing wears the head; releasing drops it and rests a while.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        Began();
        if (_state == State.GrabHead && headTarget) headTargetActive = true;
        if (_state != State.ReleaseHead) return;
        headTargetActive = false;
        headTarget = null;
        headTargetCooldown = 5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.IdleBreaker or State.Roam or State.RoamFast or State.Investigate or State.InvestigateFast)) return;
        playerTarget = EnemyKit.Seen(this);
        UpdateState(State.GotoPlayer);
    }

    // Going for a head walks to it and takes it within a metre; a pounce, a grab or a release plays out.
    protected override void Step()
    {
        if (headTargetCooldown > 0f) headTargetCooldown -= Time.deltaTime;
        if (currentState == State.GotoHead)
        {
            if (!headTarget) UpdateState(State.Idle);
            else if (Flat(headTarget.transform.position, EnemyKit.Body(this)) < 1f) UpdateState(State.GrabHead);
            else if (stateImpulse)
            {
                stateImpulse = false;
                var navigation = GetComponent<EnemyNavMeshAgent>();
                if (navigation) navigation.SetDestination(headTarget.transform.position);
            }
        }
        else if (currentState == State.Attack && Done(1f) || currentState is State.GrabHead or State.ReleaseHead && Done(0.5f))
            UpdateState(State.Idle);
    }

    public void UpdatePlayerTarget(PlayerAvatar _player) { playerTarget = _player; }
    public void UpdateHeadTarget(PlayerDeathHead _head) { headTarget = _head; }

    // The nearest active death head of a listed player within range that no other grabber wears.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerDeathHead GetClosestDeathHead(float _range)
    {
        var heads = new List<PlayerDeathHead>();
        foreach (var player in SemiFunc.PlayerGetList() ?? new List<PlayerAvatar>())
        {
            if (!player) continue;
            foreach (var field in player.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (field.FieldType == typeof(PlayerDeathHead) && field.GetValue(player) is PlayerDeathHead owned && owned) heads.Add(owned);
            foreach (var child in player.GetComponentsInChildren<PlayerDeathHead>(true)) if (!heads.Contains(child)) heads.Add(child);
        }
        PlayerDeathHead best = null;
        var origin = EnemyKit.Body(this);
        foreach (var head in heads)
        {
            if (!head.gameObject.activeInHierarchy) continue;
            var worn = false;
            foreach (var other in Object.FindObjectsByType<EnemyHeadGrabber>(FindObjectsSortMode.None))
                if (other != this && other.headTargetActive && other.headTarget == head) worn = true;
            var distance = Vector3.Distance(origin, head.transform.position);
            if (worn || distance > _range) continue;
            best = head;
            _range = distance;
        }
        return best;
    }

    // The pounce: starts when the point is within 2 m and the grabber is on its feet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AttackSet(Vector3 _position)
    {
        var jump = GetComponent<EnemyJump>();
        if (currentState == State.Attack || jump && jump.jumping || Vector3.Distance(EnemyKit.Body(this), _position) > 2f) return false;
        UpdateState(State.Attack);
        return true;
    }

    // Goes for a free head lying within 3 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool NearbyHeadLogic()
    {
        if (headTargetActive || headTargetCooldown > 0f) return false;
        var head = GetClosestDeathHead(3f);
        if (!head) return false;
        UpdateHeadTarget(head);
        UpdateState(State.GotoHead);
        return true;
    }
}

public class EnemyHeartHugger : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, InvestigateSet, AggroStart, Aggro, LureStart, Lure, LureStop, ChompGasp }
    public class PlayerInGas
    {
        public PlayerAvatar playerAvatar;
        public bool isCaught;
    }
    public State currentState;
    public Transform headCenterTransform;
    public PlayerAvatar currentTarget;
    public List<PlayerInGas> playersInGas = new List<PlayerInGas>();
    public Vector3 investigatePosition;
    public bool doLeave;
    public bool doDespawn;
    public float gasRadius = 8f;
    public float gasPull = 1.5f;

    protected override void Awake()
    {
        base.Awake();
        headCenterTransform = EnemyKit.Child(transform, "HeadCenter", new Vector3(0f, 0.2f, 0f));
    }

    // InvestigateSet burrows toward investigatePosition.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State _state)
    {
        currentState = _state;
        Began();
        if (_state != State.Lure) playersInGas.Clear();
        if (_state == State.Idle) currentTarget = null;
        var navigation = GetComponent<EnemyNavMeshAgent>();
        if (_state == State.InvestigateSet && navigation) navigation.SetDestination(investigatePosition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState != State.Idle) return;
        currentTarget = EnemyKit.Seen(this);
        StateSet(State.AggroStart);
    }

    public Vector3 MouthPoint()
    {
        var forward = headCenterTransform.forward;
        forward.y = 0f;
        return headCenterTransform.position + forward.normalized * 1.5f;
    }

    // Aggro turns into the wait for the lure and released gas into the lure; a stopped lure, a chomp or an arrived
    // burrow ends in rest. While luring, survivors in the gas are caught and drift toward the mouth.
    protected override void Step()
    {
        var agent = GetComponent<NavMeshAgent>();
        if (currentState == State.AggroStart && Done(1f)) StateSet(State.Aggro);
        else if (currentState == State.LureStart && Done(1f)) StateSet(State.Lure);
        else if (currentState == State.LureStop && Done(1f) || currentState == State.ChompGasp && Done(1.5f)
                 || currentState == State.InvestigateSet && Done(0.5f) && !(agent && agent.hasPath)) StateSet(State.Idle);
        if (currentState != State.Lure) return;
        playersInGas.Clear();
        var mouth = MouthPoint();
        foreach (var player in EnemyKit.Survivors())
        {
            if (Vector3.Distance(player.transform.position, headCenterTransform.position) > gasRadius) continue;
            playersInGas.Add(new PlayerInGas { playerAvatar = player, isCaught = true });
            var body = player.isLocal && PlayerController.instance ? PlayerController.instance.transform : player.transform;
            var goal = new Vector3(mouth.x, body.position.y, mouth.z);
            body.position = Vector3.MoveTowards(body.position, goal, gasPull * Time.deltaTime);
        }
    }
}

public class EnemyHidden : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, PlayerGoTo, PlayerPickup, PlayerMove, PlayerRelease, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    // The pickup turns into carrying; a release plays out.
    protected override void Step()
    {
        if (currentState == State.PlayerPickup && Done(1f)) UpdateState(State.PlayerMove);
        else if (currentState == State.PlayerRelease && Done(1f)) UpdateState(State.Idle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.Roam or State.Investigate)) return;
        playerTarget = EnemyKit.Seen(this);
        UpdateState(State.PlayerGoTo);
    }
}

public class EnemyHunter : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, InvestigateWalk, Aim, Shoot, ShootEnd, Leave }
    public State currentState;
    public Vector3 investigatePoint;
    public int shotsFired;

    // Every state begins with its impulse; Aim turns to the heard point, Shoot fires at it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        Began();
        if (_state is State.Aim or State.Shoot) transform.rotation = EnemyKit.FaceYaw(transform.position, investigatePoint);
        if (_state != State.Shoot) return;
        shotsFired++;
        Engine.Print((Parent ? Parent.name : name) + " shoots toward " + EnemyKit.Format(investigatePoint));
    }

    // The hunter hears: it turns to investigate the sound.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInvestigate()
    {
        var hearing = GetComponent<EnemyStateInvestigate>();
        if (currentState is not (State.Idle or State.Roam or State.Investigate or State.InvestigateWalk or State.ShootEnd)) return;
        investigatePoint = hearing.onInvestigateTriggeredPosition;
        UpdateState(State.Investigate);
    }

    // The aim turns into the shot, and the gun cycles before the hunter rests.
    protected override void Step()
    {
        if (currentState == State.Aim && Done(1f)) UpdateState(State.Shoot);
        else if (currentState == State.Shoot && Done(0.3f)) UpdateState(State.ShootEnd);
        else if (currentState == State.ShootEnd && Done(1f)) UpdateState(State.Idle);
    }
}

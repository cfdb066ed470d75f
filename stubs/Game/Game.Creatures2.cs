// Stand-in for the host game's creature controllers, second half (EnemyOogly .. EnemyValuableThrower): each holds its
// state enum, its native setter, its vision callback and the fields, checks and per-frame steps the plug-in relies on.
// No AI decides by itself here: states change through the setters (the host's `ai` command, the plug-in, vision).
// An action once started plays out natively (timed follow-on states), and its own follow-on attack asks the setter,
// so the plug-in's guards decide for piloted creatures.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

// Shared by the controllers below (not a host-game type the plug-in sees): the state clock and small moves.
public abstract class CreatureBrain : MonoBehaviour
{
    protected const MethodImplOptions NI = MethodImplOptions.NoInlining;
    public Enemy enemy;
    protected float stateTimer;
    protected bool stateImpulse;

    protected virtual void Awake() { enemy = GetComponent<Enemy>(); }

    private void Update()
    {
        if (!enemy) enemy = GetComponent<Enemy>();
        if (stateTimer > 0f) stateTimer -= Time.deltaTime;
        Step();
    }

    protected abstract void Step();

    // Every setter starts its state with an impulse and a fresh clock.
    protected void Began()
    {
        stateImpulse = true;
        stateTimer = 0f;
    }

    // True once the current state has lasted `seconds` (its first step starts the clock).
    protected bool Done(float seconds)
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = seconds;
        }
        return stateTimer <= 0f;
    }

    protected EnemyParent Parent => GetComponentInParent<EnemyParent>();
    protected PlayerAvatar Seen() => EnemyKit.Seen(this);
    protected float Distance(PlayerAvatar player) => EnemyKit.Distance(this, player);
    protected static Vector3 Eye(PlayerAvatar player) => SemiFunc.PlayerGetFaceEyeTransform(player).position;

    protected static float Flat(Vector3 a, Vector3 b)
    {
        var d = a - b;
        return Mathf.Sqrt(d.x * d.x + d.z * d.z);
    }

    // Distance from a point to the nearest survivor (infinite without survivors).
    protected static float Nearest(Vector3 point)
    {
        var best = Mathf.Infinity;
        foreach (var player in EnemyKit.Survivors()) best = Mathf.Min(best, Vector3.Distance(point, player.transform.position));
        return best;
    }

    protected bool Behind(PlayerAvatar player) => Vector3.Dot(transform.forward, player.transform.position - transform.position) < 0f;

    protected void Face(Vector3 point)
    {
        var d = point - transform.position;
        d.y = 0f;
        if (d.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.Euler(0f, EnemyKit.Yaw(d), 0f);
    }

    // Turns the yaw toward a rotation at a limited rate.
    protected void Turn(Quaternion target, float degreesPerSecond)
    {
        var current = transform.eulerAngles.y;
        var step = degreesPerSecond * Time.deltaTime;
        var delta = Mathf.Clamp(Mathf.DeltaAngle(current, EnemyKit.Yaw(target * Vector3.forward)), -step, step);
        transform.rotation = Quaternion.Euler(0f, current + delta, 0f);
    }

    // Moves along the floor toward a point until within `stop` of it.
    protected void Toward(Vector3 point, float speed, float stop)
    {
        point.y = transform.position.y;
        if (Flat(point, transform.position) > stop) transform.position = Vector3.MoveTowards(transform.position, point, speed * Time.deltaTime);
    }

    protected void Place(Vector3 point)
    {
        var agent = GetComponent<NavMeshAgent>();
        if (agent) agent.ResetPath();
        transform.position = point;
    }

    // A clear line from the eye to the survivor's eye within vision range (own parts and the survivor don't block).
    protected bool InSight(PlayerAvatar player)
    {
        var vision = GetComponent<EnemyVision>();
        var from = vision && vision.VisionTransform ? vision.VisionTransform.position : transform.position + Vector3.up;
        var to = Eye(player) - from;
        var distance = to.magnitude;
        if (vision && distance > vision.VisionDistance) return false;
        if (distance < 0.01f) return true;
        var parent = Parent;
        foreach (var hit in Physics.RaycastAll(from, to / distance, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            if (hit.collider && hit.collider.GetComponentInParent<EnemyParent>() != parent
                && hit.collider.GetComponentInParent<PlayerAvatar>() != player && !hit.collider.CompareTag("Player"))
                return false;
        return true;
    }

    // The nearest loose physics object (not a creature's or a player's own) within range.
    protected PhysGrabObject NearestObject(float range)
    {
        PhysGrabObject best = null;
        foreach (var grab in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            if (grab.GetComponentInParent<EnemyParent>() || grab.GetComponentInParent<PlayerAvatar>()) continue;
            var d = Vector3.Distance(grab.transform.position, transform.position);
            if (d > range) continue;
            best = grab;
            range = d;
        }
        return best;
    }

    // The level point farthest from the nearest survivor.
    protected Vector3 FarthestPoint()
    {
        var best = transform.position - transform.forward * 10f;
        var far = -1f;
        foreach (var point in Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None))
        {
            var d = Mathf.Min(Nearest(point.transform.position), 1000f);
            if (d <= far) continue;
            far = d;
            best = point.transform.position;
        }
        return best;
    }
}

// EnemyOogly.physicsController: flies the body toward a wanted velocity, with timed drag overrides.
public class OoglyPhysicsController : MonoBehaviour
{
    public Rigidbody rb;
    public Vector3 velocity;
    public string dragName;
    private Vector3 direction;
    private float speed, lerp, drag, dragTimer;

    public void PhysMoveTowards(Vector3 _direction, float _speed, float _lerp)
    {
        direction = _direction;
        speed = _speed;
        lerp = _lerp;
    }

    public void SetDragOverride(string _name, float _drag, float _angularDrag, float _time)
    {
        dragName = _name;
        drag = _drag;
        dragTimer = _time;
    }

    private void Update()
    {
        if (!rb) return;
        velocity = Vector3.Lerp(velocity, direction * speed, lerp);
        if (dragTimer > 0f)
        {
            dragTimer -= Time.deltaTime;
            velocity = velocity / (1f + drag * Time.deltaTime);
        }
        rb.position = rb.position + velocity * Time.deltaTime;
    }
}

public class EnemyOogly : CreatureBrain
{
    public enum State { Idle, Slither, CeilingRoam, PlayerSpotted, Dive, Leave }
    public State currentState;
    public Rigidbody rb;
    public OoglyPhysicsController physicsController;
    public PlayerAvatar playerTarget;
    public Vector3 roamDestination, currentRoamTarget;
    public float attackCooldownTimer;
    public bool doLeave;
    public float ceilingHeight = 2.5f, roamSpeed = 3f;

    protected override void Awake()
    {
        base.Awake();
        rb = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        physicsController = gameObject.AddComponent<OoglyPhysicsController>();
        physicsController.rb = rb;
    }

    [MethodImpl(NI)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        doLeave = _state == State.Leave;
        Began();
    }

    [MethodImpl(NI)]
    public void OnVision()
    {
        if (currentState is not (State.Slither or State.CeilingRoam) || attackCooldownTimer > 0f || doLeave) return;
        SetTarget(Seen());
        UpdateState(State.PlayerSpotted);
    }

    public void SetTarget(PlayerAvatar _player) { playerTarget = _player; }

    // Flies toward the roam target, by way of the native steer target.
    public void PhysicsRoamMovementBehavior()
    {
        var to = GetRoamSteerTarget(currentRoamTarget) - rb.position;
        var distance = to.magnitude;
        physicsController.PhysMoveTowards(distance > 0.01f ? to / distance : Vector3.zero, Mathf.Min(roamSpeed, distance * 2f), 0.2f);
    }

    // The native roam weaves around the target.
    [MethodImpl(NI)]
    public Vector3 GetRoamSteerTarget(Vector3 _target) =>
        _target + new Vector3(Mathf.Sin(Time.time * 2f), 0f, Mathf.Cos(Time.time * 2f)) * 0.5f;

    protected override void Step()
    {
        if (attackCooldownTimer > 0f) attackCooldownTimer -= Time.deltaTime;
        switch (currentState)
        {
            case State.Slither:
            case State.CeilingRoam:
                // Entering: climb to the ceiling, or come down to the floor, right where it is.
                if (stateImpulse)
                {
                    stateImpulse = false;
                    var here = rb.position;
                    here.y = currentState == State.CeilingRoam ? ceilingHeight : 0f;
                    roamDestination = currentRoamTarget = here;
                }
                PhysicsRoamMovementBehavior();
                break;
            case State.PlayerSpotted:
                if (playerTarget) Face(playerTarget.transform.position);
                if (Done(1f)) UpdateState(State.Dive);
                break;
            case State.Dive:
                if (playerTarget) physicsController.PhysMoveTowards((Eye(playerTarget) - rb.position).normalized, 8f, 0.3f);
                if (!Done(1.5f)) break;
                attackCooldownTimer = 6f;
                UpdateState(State.CeilingRoam);
                break;
        }
    }
}

public class EnemyRobe : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, SeekPlayer, TargetPlayer, Attack, Leave }
    public State currentState;
    public PlayerAvatar targetPlayer;
    public Quaternion rotationTarget = Quaternion.identity;

    protected override void Awake()
    {
        base.Awake();
        rotationTarget = transform.rotation;
    }

    [MethodImpl(NI)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    [MethodImpl(NI)]
    public void OnVision()
    {
        if (currentState is State.TargetPlayer or State.Attack) return;
        targetPlayer = Seen();
        UpdateState(State.TargetPlayer);
    }

    // Automatic stance: a target within 2 m is struck, then targeted again.
    protected override void Step()
    {
        RotationLogic();
        if (currentState == State.TargetPlayer && !targetPlayer) UpdateState(State.SeekPlayer);
        else if (currentState == State.TargetPlayer && Distance(targetPlayer) < 2f) UpdateState(State.Attack);
        else if (currentState == State.Attack && Done(1.2f)) UpdateState(targetPlayer ? State.TargetPlayer : State.SeekPlayer);
    }

    // Faces the target while on it, else the way it walks.
    [MethodImpl(NI)]
    public void RotationLogic()
    {
        var agent = GetComponent<NavMeshAgent>();
        if (targetPlayer && currentState is State.TargetPlayer or State.Attack)
            rotationTarget = EnemyKit.FaceYaw(transform.position, targetPlayer.transform.position);
        else if (agent && agent.hasPath) rotationTarget = EnemyKit.FaceYaw(transform.position, agent.destination);
        Turn(rotationTarget, 360f);
    }
}

public class EnemyRunner : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, SeekPlayer, Sneak, Notice, AttackPlayer, Leave }
    public State currentState;
    public PlayerAvatar targetPlayer;
    public Quaternion rotationTarget = Quaternion.identity;

    protected override void Awake()
    {
        base.Awake();
        rotationTarget = transform.rotation;
    }

    [MethodImpl(NI)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    [MethodImpl(NI)]
    public void OnVision()
    {
        if (currentState is State.Notice or State.AttackPlayer) return;
        targetPlayer = Seen();
        UpdateState(State.Notice);
    }

    // Automatic stance: the notice turns into a knife rush that lasts a few seconds.
    protected override void Step()
    {
        RotationLogic();
        if (currentState == State.Notice && Done(1f)) UpdateState(targetPlayer ? State.AttackPlayer : State.SeekPlayer);
        else if (currentState == State.AttackPlayer && (!targetPlayer || Done(5f))) UpdateState(State.SeekPlayer);
    }

    // Faces the target while on it, else the way it walks.
    [MethodImpl(NI)]
    public void RotationLogic()
    {
        var agent = GetComponent<NavMeshAgent>();
        if (targetPlayer && currentState is State.Notice or State.AttackPlayer)
            rotationTarget = EnemyKit.FaceYaw(transform.position, targetPlayer.transform.position);
        else if (agent && agent.hasPath) rotationTarget = EnemyKit.FaceYaw(transform.position, agent.destination);
        Turn(rotationTarget, 540f);
    }
}

public class EnemyShadow : CreatureBrain
{
    public enum State { Idle, ChooseTarget, Follow, Slap, StuckAttack }
    public State currentState;
    public PlayerAvatar playerTarget;
    public float postStunTimer;
    public Transform hands;
    public float handReach = 4.5f, handSpeed = 4f;

    protected override void Awake()
    {
        base.Awake();
        hands = EnemyKit.Child(transform, "Hands", new Vector3(0f, 1f, 0.5f));
    }

    [MethodImpl(NI)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    [MethodImpl(NI)]
    public void OnVision()
    {
        if (currentState != State.Idle) return;
        UpdatePlayerTarget(Seen());
        UpdateState(State.ChooseTarget);
    }

    public void UpdatePlayerTarget(PlayerAvatar _player) { playerTarget = _player; }

    public bool HandsInPositionToSlap() => playerTarget && Vector3.Distance(hands.position, Eye(playerTarget)) < 0.6f;

    public bool HandsInDownPositionToSlap() =>
        playerTarget && hands.position.y < Eye(playerTarget).y && Flat(hands.position, playerTarget.transform.position) < 0.6f;

    // While following, the hands reach for the target's face (as far as the arms go); otherwise they rest.
    protected override void Step()
    {
        if (postStunTimer > 0f) postStunTimer -= Time.deltaTime;
        var goal = transform.position + transform.rotation * new Vector3(0f, 1f, 0.5f);
        if (currentState == State.Follow && playerTarget)
        {
            var shoulder = transform.position + Vector3.up;
            goal = Eye(playerTarget);
            if (Vector3.Distance(shoulder, goal) > handReach) goal = shoulder + (goal - shoulder).normalized * handReach;
        }
        hands.position = Vector3.MoveTowards(hands.position, goal, handSpeed * Time.deltaTime);
        if (currentState == State.ChooseTarget && Done(1f)) UpdateState(playerTarget ? State.Follow : State.Idle);
        else if (currentState is State.Slap or State.StuckAttack && Done(1f)) UpdateState(State.Follow);
    }
}

// The flying mouth of EnemySlowMouth.
public class EnemySlowMouthAttaching : MonoBehaviour { }

public class EnemySlowMouth : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, GoToPlayer, GoToPlayerUnder, GoToPlayerOver, Attack, Attached, Puke, Detach, IdlePuke, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;
    public Transform centerTransform;
    public EnemySlowMouthAttaching enemySlowMouthAttaching;
    public float possessCooldown, possessTimer;
    public float flySpeed = 6f, possessTime = 15f;

    protected override void Awake()
    {
        base.Awake();
        centerTransform = EnemyKit.Child(transform, "Mouth Center", new Vector3(0f, 0.8f, 0.3f));
        enemySlowMouthAttaching = EnemyKit.Child(transform, "Attaching", new Vector3(0f, 0.8f, 0.3f)).gameObject.AddComponent<EnemySlowMouthAttaching>();
    }

    [MethodImpl(NI)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        if (_state == State.Attack) possessTimer = 0f;
        Began();
    }

    [MethodImpl(NI)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.Roam or State.Investigate)) return;
        UpdatePlayerTarget(Seen());
        UpdateState(State.GoToPlayer);
    }

    public void UpdatePlayerTarget(PlayerAvatar _player) { playerTarget = _player; }

    // Whether another mouth already holds (or flies at) this target.
    public bool IsPossessed()
    {
        if (!playerTarget) return false;
        foreach (var other in Object.FindObjectsByType<EnemySlowMouth>(FindObjectsSortMode.None))
            if (other != this && other.playerTarget == playerTarget && other.currentState is State.Attack or State.Attached or State.Puke)
                return true;
        return false;
    }

    // Attack flies the mouth to the target's face; attached, it spews now and then and lets go after a while.
    protected override void Step()
    {
        if (possessCooldown > 0f) possessCooldown -= Time.deltaTime;
        var mouth = enemySlowMouthAttaching.transform;
        var face = playerTarget && !EnemyKit.Flag(playerTarget, "isDisabled") ? SemiFunc.PlayerGetFaceEyeTransform(playerTarget) : null;
        switch (currentState)
        {
            case State.Attack:
                if (!face || Done(4f)) { UpdateState(State.Detach); break; }
                mouth.position = Vector3.MoveTowards(mouth.position, face.position, flySpeed * Time.deltaTime);
                if (Vector3.Distance(mouth.position, face.position) < 0.05f) UpdateState(State.Attached);
                break;
            case State.Attached:
            case State.Puke:
                if (!face) { UpdateState(State.Detach); break; }
                mouth.position = face.position;
                possessTimer += Time.deltaTime;
                var attached = currentState == State.Attached;
                if (Done(attached ? 1.5f : 2.5f))
                    UpdateState(possessTimer > possessTime ? State.Detach : attached ? State.Puke : State.Attached);
                break;
            case State.Detach:
                mouth.position = Vector3.MoveTowards(mouth.position, centerTransform.position, flySpeed * Time.deltaTime);
                if (!Done(1f)) break;
                possessCooldown = 5f;
                playerTarget = null;
                UpdateState(State.Idle);
                break;
            default:
                mouth.position = centerTransform.position;
                if (currentState == State.IdlePuke && Done(2f)) UpdateState(State.Idle);
                break;
        }
    }
}

public class EnemySlowWalker : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, GoToPlayer, Sneak, Attack, StuckAttack, LookUnderAttack, Leave }
    public State currentState;
    public PlayerAvatar targetPlayer;

    [MethodImpl(NI)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    [MethodImpl(NI)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.Roam or State.Investigate or State.Sneak)) return;
        targetPlayer = Seen();
        UpdateState(State.GoToPlayer);
    }

    // The hammer swing, then back to the target.
    protected override void Step()
    {
        if (currentState == State.Attack && targetPlayer) Face(targetPlayer.transform.position);
        if (currentState == State.Attack && Done(2f)) UpdateState(targetPlayer ? State.GoToPlayer : State.Idle);
        else if (currentState is State.StuckAttack or State.LookUnderAttack && Done(1.5f)) UpdateState(State.Idle);
    }
}

public class EnemySnatcher : CreatureBrain
{
    public enum State
    {
        Idle, Roam, Investigate, Search, Chase, Frustrated, LookUnder, CeilingRoam, BackKickApproach, BackKickCharge,
        FrontPunch, TongueAttackTell, TongueAttack, Leave
    }
    public State currentState;
    public PlayerAvatar playerTarget;
    public PhysGrabObject physObjectTarget;
    public float attackPauseTimer;
    public float defensiveAttackRange = 3f;
    public float tongueAttackRange = 6f;
    public float backKickSenseTimer;
    public Vector3 ceilingDestination;
    public float ceilingHeight = 2.6f;

    public bool CeilingAttached => currentState == State.CeilingRoam;

    [MethodImpl(NI)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    [MethodImpl(NI)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.Roam or State.Investigate or State.Search or State.CeilingRoam)) return;
        SetPlayerTarget(Seen());
        UpdateState(State.Chase);
    }

    public void SetPlayerTarget(PlayerAvatar _player) { playerTarget = _player; }
    public Vector3 PlayerPosition(PlayerAvatar _player) => Eye(_player);
    public Vector3 PlayerTargetPosition() => playerTarget ? PlayerPosition(playerTarget) : MouthPosition() + Vector3.up * 1000f;

    // The tongue leaves from the ceiling while attached, else from the body's centre.
    private Vector3 MouthPosition() => transform.position + Vector3.up * (CeilingAttached ? ceilingHeight : 1f);

    public bool TongueAttackWithinRange(Vector3 _position, float _range) => Vector3.Distance(MouthPosition(), _position) <= _range;

    // A survivor standing on top of the creature rides it.
    public bool MountingRiderClaimed()
    {
        foreach (var player in EnemyKit.Survivors())
            if (player.transform.position.y - transform.position.y > 1f && Flat(player.transform.position, transform.position) < 0.7f)
                return true;
        return false;
    }

    public bool CeilingTargetRetained() => CeilingAttached && playerTarget && TongueAttackWithinRange(PlayerTargetPosition(), tongueAttackRange);

    // The tongue for a target ahead in range; a target close behind gets the kick instead.
    [MethodImpl(NI)]
    public bool TongueAttackCheck()
    {
        if (attackPauseTimer > 0f || !playerTarget || !TongueAttackWithinRange(PlayerTargetPosition(), tongueAttackRange)) return false;
        if (Behind(playerTarget) && Distance(playerTarget) <= defensiveAttackRange) return BackKickApproachTry();
        return SetStateTongueAttackTellPlayer();
    }

    [MethodImpl(NI)]
    public bool TryStartDefensiveAttack(PlayerAvatar _player)
    {
        if (!_player || attackPauseTimer > 0f || Distance(_player) > defensiveAttackRange) return false;
        SetPlayerTarget(_player);
        return Behind(_player) ? BackKickApproachTry() : FrontPunchTry();
    }

    [MethodImpl(NI)]
    public bool BackKickApproachTry()
    {
        if (!playerTarget || !Behind(playerTarget) || Distance(playerTarget) > defensiveAttackRange) return false;
        UpdateState(Distance(playerTarget) < 1.5f ? State.BackKickCharge : State.BackKickApproach);
        return true;
    }

    [MethodImpl(NI)]
    public bool FrontPunchTry()
    {
        if (!playerTarget || Behind(playerTarget) || Distance(playerTarget) > defensiveAttackRange) return false;
        UpdateState(State.FrontPunch);
        return true;
    }

    [MethodImpl(NI)]
    public bool FrustratedPhysObjectAttackTry()
    {
        if (currentState != State.Frustrated) return false;
        physObjectTarget = NearestObject(tongueAttackRange);
        return SetStateTongueAttackTellPhysObject();
    }

    [MethodImpl(NI)]
    public bool StuckPhysObjectAttackCheck()
    {
        var parent = Parent;
        var body = parent ? parent.GetComponentInChildren<EnemyRigidbody>(true) : null;
        if (!body || body.notMovingTimer <= 2f) return false;
        physObjectTarget = NearestObject(2.5f);
        return SetStateTongueAttackTellPhysObject();
    }

    [MethodImpl(NI)]
    public bool SetStateTongueAttackTellPlayer()
    {
        if (!playerTarget) return false;
        physObjectTarget = null;
        UpdateState(State.TongueAttackTell);
        return true;
    }

    [MethodImpl(NI)]
    public bool SetStateTongueAttackTellPhysObject()
    {
        if (!physObjectTarget) return false;
        UpdateState(State.TongueAttackTell);
        return true;
    }

    // The native kick sense (no AI here calls it by itself): every half second it feels for a survivor close behind
    // and kicks.
    [MethodImpl(NI)]
    public void BackKickSenseTick()
    {
        backKickSenseTimer -= Time.deltaTime;
        if (backKickSenseTimer > 0f) return;
        backKickSenseTimer = 0.5f;
        foreach (var player in EnemyKit.Survivors())
        {
            if (!Behind(player) || Distance(player) > defensiveAttackRange) continue;
            SetPlayerTarget(player);
            if (BackKickApproachTry()) return;
        }
    }

    // On the ceiling: crawl on to the nearest level point it is not already at.
    [MethodImpl(NI)]
    public void CeilingDestinationSet()
    {
        var best = Mathf.Infinity;
        foreach (var point in Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None))
        {
            var d = Flat(point.transform.position, transform.position);
            if (d < 2f || d >= best || Flat(point.transform.position, ceilingDestination) < 0.5f) continue;
            best = d;
            ceilingDestination = point.transform.position;
        }
        var navigation = GetComponent<EnemyNavMeshAgent>();
        if (navigation && best < Mathf.Infinity) navigation.SetDestination(ceilingDestination);
    }

    protected override void Step()
    {
        if (attackPauseTimer > 0f) attackPauseTimer -= Time.deltaTime;
        var agent = GetComponent<NavMeshAgent>();
        switch (currentState)
        {
            case State.CeilingRoam:
                if (agent && !agent.hasPath) CeilingDestinationSet();
                break;
            case State.TongueAttackTell:
                if (playerTarget || physObjectTarget) Face(physObjectTarget ? physObjectTarget.transform.position : playerTarget.transform.position);
                if (Done(0.8f)) UpdateState(State.TongueAttack);
                break;
            case State.TongueAttack:
                // The tongue pulls a grabbed object to the mouth.
                if (physObjectTarget) physObjectTarget.transform.position = Vector3.MoveTowards(physObjectTarget.transform.position, MouthPosition(), 6f * Time.deltaTime);
                if (!Done(1f)) break;
                attackPauseTimer = 3f;
                UpdateState(State.Chase);
                break;
            case State.BackKickApproach:
                if (Done(0.8f)) UpdateState(State.BackKickCharge);
                break;
            case State.BackKickCharge:
            case State.FrontPunch:
                if (!Done(0.8f)) break;
                attackPauseTimer = 2f;
                UpdateState(State.Chase);
                break;
        }
    }
}

public class EnemySpinny : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, PlayerNotice, GoToPlayer, WaitForRoulette, Roulette, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;
    public Quaternion rouletteRotation = Quaternion.identity;
    public float playerLostTimer;

    [MethodImpl(NI)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    // A calm spinny notices the survivor; one already going for it just keeps sight of it.
    [MethodImpl(NI)]
    public void OnVision()
    {
        var seen = Seen();
        if (!seen) return;
        if (currentState == State.GoToPlayer)
        {
            if (seen == playerTarget) playerLostTimer = 0f;
            return;
        }
        if (currentState is not (State.Idle or State.Roam or State.Investigate)) return;
        playerTarget = seen;
        playerLostTimer = 0f;
        UpdateState(State.PlayerNotice);
    }

    public bool CloseToPlayerTarget(float _range) => playerTarget && Distance(playerTarget) <= _range;
    public bool PlayerTargetInSight() => playerTarget && InSight(playerTarget);

    // The wheel's stopping angle, from the clock and where the spinny stands.
    public void GetAndSyncRandomRotation()
    {
        rouletteRotation = Quaternion.Euler(0f, Mathf.Repeat(Time.time * 137.5f + transform.position.x * 31f + transform.position.z * 17f, 360f), 0f);
    }

    protected override void Step()
    {
        playerLostTimer += Time.deltaTime;
        switch (currentState)
        {
            case State.PlayerNotice:
                if (playerTarget) Face(playerTarget.transform.position);
                if (Done(1f)) UpdateState(playerTarget ? State.GoToPlayer : State.Idle);
                break;
            case State.GoToPlayer:
                if (!playerTarget || playerLostTimer > 10f) UpdateState(State.Idle);
                break;
            case State.WaitForRoulette:
                if (Done(1.5f)) UpdateState(State.Roulette);
                break;
            case State.Roulette:
                transform.rotation = rouletteRotation;
                if (Done(2f)) UpdateState(State.Idle);
                break;
        }
    }
}

// EnemyThinMan.anim: holds the tentacles it stretches out while watched.
public class EnemyThinManAnim : MonoBehaviour
{
    public GameObject extendedTentacles;
}

public class EnemyThinMan : CreatureBrain
{
    public enum State { Stand, OnScreen, Notice, Attack }
    public State currentState;
    public EnemyThinManAnim anim;
    public PlayerAvatar playerTarget;
    public float teleportRoamTimer, tentacleLerp, teleportTimer;
    public float roamTime = 8f, chargeTime = 1.5f;
    public bool teleporting;

    protected override void Awake()
    {
        base.Awake();
        anim = EnemyKit.Child(transform, "Anim", Vector3.zero).gameObject.AddComponent<EnemyThinManAnim>();
        var tentacles = EnemyKit.Child(anim.transform, "Extended Tentacles", new Vector3(0f, 1.4f, 0.6f)).gameObject;
        EnemyKit.Shape(tentacles);
        tentacles.SetActive(false);
        anim.extendedTentacles = tentacles;
    }

    [MethodImpl(NI)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        if (_state == State.Stand) tentacleLerp = 0f;
        Began();
    }

    [MethodImpl(NI)]
    public void OnVision()
    {
        if (currentState != State.Stand || teleporting) return;
        SetTarget(Seen());
        UpdateState(State.OnScreen);
    }

    public void SetTarget(PlayerAvatar _player) { playerTarget = _player; }
    public void SetRoamTimer() { teleportRoamTimer = roamTime; }

    // Appears at a level point: a relocation goes somewhere new about 10 m from the survivors (none within 4 m),
    // a leave as far from them as it can, a spawn anywhere. False when no point qualifies.
    [MethodImpl(NI)]
    public bool Teleport(bool _spawn, bool _leave)
    {
        if (teleporting && !_spawn) return false;
        LevelPoint best = null;
        var bestScore = 0f;
        foreach (var point in Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None))
        {
            var position = point.transform.position;
            var nearest = Mathf.Min(Nearest(position), 1000f);
            if (!_spawn && Vector3.Distance(position, transform.position) < 3f || !_spawn && !_leave && nearest < 4f) continue;
            var score = _leave ? nearest : -Mathf.Abs(nearest - 10f);
            if (best && score <= bestScore) continue;
            best = point;
            bestScore = score;
        }
        if (!best) return false;
        Place(best.transform.position);
        teleporting = true;
        teleportTimer = 0.5f;
        tentacleLerp = 0f;
        return true;
    }

    // Watched, the tentacles charge; fully charged they strike. Unwatched they draw back and it stands again.
    protected override void Step()
    {
        if (teleportRoamTimer > 0f) teleportRoamTimer -= Time.deltaTime;
        if (teleporting && (teleportTimer -= Time.deltaTime) <= 0f) teleporting = false;
        switch (currentState)
        {
            case State.OnScreen:
                var settled = Done(1f);
                var screen = GetComponent<EnemyOnScreen>();
                var watched = playerTarget && screen && screen.GetOnScreen(playerTarget);
                tentacleLerp = Mathf.Clamp01(tentacleLerp + (watched ? Time.deltaTime : -Time.deltaTime) / chargeTime);
                if (tentacleLerp >= 1f) UpdateState(State.Notice);
                else if (!watched && tentacleLerp <= 0f && settled) UpdateState(State.Stand);
                break;
            case State.Notice:
                if (playerTarget) Face(playerTarget.transform.position);
                if (Done(0.6f)) UpdateState(State.Attack);
                break;
            case State.Attack:
                if (Done(1f)) UpdateState(State.Stand);
                break;
        }
        var extended = tentacleLerp > 0f || currentState is State.Notice or State.Attack;
        if (anim.extendedTentacles.activeSelf != extended) anim.extendedTentacles.SetActive(extended);
    }
}

// EnemyTick.anim: knows whether the tick has drunk its fill.
public class EnemyTickAnim : MonoBehaviour
{
    public bool hasBeenFull;
}

public class EnemyTick : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, GoToPlayer, Notice, Tumble, Bite, RideVehicle, Leave, RunAway }
    public State currentState;
    public EnemyTickAnim anim;
    public PlayerAvatar playerTarget;
    public Vector3 leaveDestination;

    protected override void Awake()
    {
        base.Awake();
        anim = EnemyKit.Child(transform, "Anim", Vector3.zero).gameObject.AddComponent<EnemyTickAnim>();
    }

    [MethodImpl(NI)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    [MethodImpl(NI)]
    public void OnVision()
    {
        var seen = Seen();
        if (!seen || anim.hasBeenFull || currentState is not (State.Idle or State.Roam or State.Investigate or State.GoToPlayer)) return;
        playerTarget = seen;
        UpdateState(State.Notice);
    }

    // Notice, leap, bite until full, then leave; a full tick that rests goes on leaving.
    protected override void Step()
    {
        switch (currentState)
        {
            case State.Idle:
                if (anim.hasBeenFull) UpdateState(State.Leave);
                break;
            case State.Notice:
                RotationLogic();
                if (Done(0.5f)) UpdateState(State.Tumble);
                break;
            case State.Tumble:
                if (playerTarget) Toward(playerTarget.transform.position, 4f, 0.6f);
                RotationLogic();
                if (Done(0.6f)) UpdateState(playerTarget && Distance(playerTarget) < 2.5f ? State.Bite : State.Idle);
                break;
            case State.Bite:
                if (playerTarget) Toward(playerTarget.transform.position, 2f, 0.6f);
                if (!Done(1.5f)) break;
                anim.hasBeenFull = true;
                UpdateState(State.Leave);
                break;
            case State.RideVehicle:
                if (Done(3f)) UpdateState(State.Idle);
                break;
            case State.Leave:
                StateLeave();
                break;
            case State.RunAway:
                RunAwayIdle();
                break;
        }
    }

    [MethodImpl(NI)]
    public void RotationLogic()
    {
        var agent = GetComponent<NavMeshAgent>();
        if (playerTarget && currentState is State.Notice or State.Tumble or State.Bite) Face(playerTarget.transform.position);
        else if (agent && agent.hasPath) Face(agent.destination);
    }

    // Runs to the level point farthest from the survivors, then rests there.
    [MethodImpl(NI)]
    public void StateLeave()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 10f;
            leaveDestination = FarthestPoint();
            var navigation = GetComponent<EnemyNavMeshAgent>();
            if (navigation) navigation.SetDestination(leaveDestination);
        }
        RotationLogic();
        if (Flat(transform.position, leaveDestination) < 1f || stateTimer <= 0f) UpdateState(State.RunAway);
    }

    // After a rest it runs on if a survivor is within 8 m, else it despawns.
    [MethodImpl(NI)]
    public void RunAwayIdle()
    {
        if (!Done(3f)) return;
        stateTimer = 10f;
        if (Nearest(transform.position) < 8f) UpdateState(State.Leave);
        else if (Parent) Parent.SpawnedTimerSet(0f);
    }
}

public class EnemyTricycle : CreatureBrain
{
    public enum State { Idle, IdleBreaker, Roam, RoamAggro, BellRing, BellRing2, BellRing3, StateBeforeAttack, Attack, Leave }
    public State currentState;
    public PlayerAvatar isBlockedByPlayerAvatar;
    public float attackCooldown;

    [MethodImpl(NI)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    [MethodImpl(NI)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.IdleBreaker or State.Roam or State.RoamAggro) || attackCooldown > 0f) return;
        isBlockedByPlayerAvatar = Seen();
        UpdateState(State.BellRing);
    }

    // Three rings of the bell, then the charge at the survivor in the way (within 10 m), else back to roaming.
    protected override void Step()
    {
        if (attackCooldown > 0f) attackCooldown -= Time.deltaTime;
        var target = isBlockedByPlayerAvatar;
        switch (currentState)
        {
            case State.BellRing:
                if (Done(0.7f)) UpdateState(State.BellRing2);
                break;
            case State.BellRing2:
                if (Done(0.7f)) UpdateState(State.BellRing3);
                break;
            case State.BellRing3:
                if (Done(0.7f)) UpdateState(target && Distance(target) <= 10f ? State.StateBeforeAttack : State.Roam);
                break;
            case State.StateBeforeAttack:
                if (target) Face(target.transform.position);
                if (Done(1f)) UpdateState(State.Attack);
                break;
            case State.Attack:
                if (target) Toward(target.transform.position, 6f, 0.5f);
                if (!Done(2f)) break;
                attackCooldown = 6f;
                UpdateState(State.Roam);
                break;
        }
    }
}

public class EnemyTumbler : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, MoveToPlayer, Tell, Tumble, Leave }
    public State currentState;
    public PlayerAvatar targetPlayer;

    [MethodImpl(NI)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    [MethodImpl(NI)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.Roam or State.Investigate)) return;
        targetPlayer = Seen();
        UpdateState(State.MoveToPlayer);
    }

    // The tell, then a roll at the target.
    protected override void Step()
    {
        if (currentState == State.Tell)
        {
            if (targetPlayer) Face(targetPlayer.transform.position);
            if (Done(1f)) UpdateState(State.Tumble);
        }
        else if (currentState == State.Tumble)
        {
            if (targetPlayer) Toward(targetPlayer.transform.position, 7f, 0.5f);
            if (Done(1.5f)) UpdateState(State.Idle);
        }
    }
}

public class EnemyUpscream : CreatureBrain
{
    public enum State { Idle, IdleBreak, Roam, Investigate, GoToPlayer, Attack, Leave }
    public State currentState;
    public PlayerAvatar targetPlayer;

    [MethodImpl(NI)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    [MethodImpl(NI)]
    public void OnVision()
    {
        if (currentState is not (State.Idle or State.IdleBreak or State.Roam or State.Investigate)) return;
        targetPlayer = Seen();
        UpdateState(State.GoToPlayer);
    }

    // The scream in the target's face.
    protected override void Step()
    {
        if (currentState != State.Attack) return;
        if (targetPlayer) Face(targetPlayer.transform.position);
        if (Done(1.5f)) UpdateState(targetPlayer ? State.GoToPlayer : State.Idle);
    }
}

public class EnemyValuableThrower : CreatureBrain
{
    public enum State { Idle, Roam, Investigate, GoToTarget, EquipItem, HoldingItem, TargetPlayer, Throw, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;
    public PhysGrabObject valuableTarget;
    public PhysGrabObject thrownObject;
    public Vector3 throwPoint;
    public float throwSpeed = 12f, throwRange = 8f;

    [MethodImpl(NI)]
    public void UpdateState(State _state) { currentState = _state; Began(); }

    // A seen survivor becomes the target; holding something it aims, else it goes for something to throw.
    [MethodImpl(NI)]
    public void OnVision()
    {
        var seen = Seen();
        if (!seen) return;
        playerTarget = seen;
        if (currentState == State.HoldingItem) UpdateState(State.TargetPlayer);
        else if (currentState is State.Idle or State.Roam or State.Investigate) UpdateState(State.GoToTarget);
    }

    protected override void Step()
    {
        if (thrownObject)
        {
            var flying = thrownObject.transform;
            flying.position = Vector3.MoveTowards(flying.position, throwPoint, throwSpeed * Time.deltaTime);
            if (Vector3.Distance(flying.position, throwPoint) < 0.01f) thrownObject = null;
        }
        if (valuableTarget && currentState is State.EquipItem or State.HoldingItem or State.TargetPlayer or State.Throw)
            valuableTarget.transform.position = transform.position + Vector3.up * 1.6f;
        switch (currentState)
        {
            case State.GoToTarget:
                StateGoToTarget();
                break;
            case State.EquipItem:
                if (Done(0.5f)) UpdateState(State.TargetPlayer);
                break;
            case State.TargetPlayer:
                StateTargetPlayer();
                break;
            case State.Throw:
                PlayerLookAt();
                if (stateImpulse)
                {
                    stateImpulse = false;
                    stateTimer = 0.6f;
                    Throw();
                }
                else if (stateTimer <= 0f) UpdateState(State.Idle);
                break;
        }
    }

    // Heads for the nearest loose object and picks it up once within 1.5 m.
    [MethodImpl(NI)]
    public void StateGoToTarget()
    {
        valuableTarget = NearestObject(20f);
        if (!valuableTarget)
        {
            UpdateState(State.Idle);
            return;
        }
        var point = valuableTarget.transform.position;
        if (Flat(point, transform.position) < 1.5f)
        {
            UpdateState(State.EquipItem);
            return;
        }
        if (!stateImpulse) return;
        stateImpulse = false;
        var navigation = GetComponent<EnemyNavMeshAgent>();
        if (navigation) navigation.SetDestination(point);
    }

    [MethodImpl(NI)]
    public void PlayerLookAt()
    {
        if (playerTarget) Face(playerTarget.transform.position);
    }

    // Aims at the target and throws once it has aimed a second with the target in range; without one it just holds.
    [MethodImpl(NI)]
    public void StateTargetPlayer()
    {
        if (!playerTarget || EnemyKit.Flag(playerTarget, "isDisabled"))
        {
            playerTarget = null;
            UpdateState(State.HoldingItem);
            return;
        }
        PlayerLookAt();
        if (Done(1f) && valuableTarget && Distance(playerTarget) < throwRange) UpdateState(State.Throw);
    }

    // Lets the held object fly at the target's eyes (5 m ahead without a target).
    [MethodImpl(NI)]
    public void Throw()
    {
        var item = valuableTarget;
        if (!item) return;
        var aim = transform.position + Vector3.up * 1.6f + transform.forward * 5f;
        if (playerTarget) aim = playerTarget.PlayerVisionTarget.VisionTransform.position;
        valuableTarget = null;
        thrownObject = item;
        throwPoint = aim;
        Engine.Print((Parent ? Parent.name : name) + " throws " + item.name + " toward " + EnemyKit.Format(aim));
    }
}

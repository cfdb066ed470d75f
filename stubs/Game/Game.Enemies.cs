// Stand-in for the host game's creature infrastructure (Enemy, EnemyParent, vision, hearing, navigation, body,
// health, jump, on-screen test, look-under, the group directors) and EnemyFactory, the host's creature control API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public enum EnemyState { Spawn, Idle, Roaming, Investigate, ChaseBegin, Chase, ChaseSlow, ChaseEnd, LookUnder, Sneak, Stunned, Leave, Despawn }

// Shared helpers for the stand-in creatures (not a host-game type the plug-in sees).
internal static class EnemyKit
{
    internal static Transform Child(Transform parent, string name, Vector3 local)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = local;
        return child;
    }

    internal static bool Flag(object source, string name)
    {
        for (var type = source?.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field != null) return field.GetValue(source) is bool b && b;
        }
        return false;
    }

    // Live survivors: players in the game's list that are not disabled.
    internal static List<PlayerAvatar> Survivors()
    {
        var list = new List<PlayerAvatar>();
        foreach (var player in SemiFunc.PlayerGetList() ?? new List<PlayerAvatar>())
            if (player && !Flag(player, "isDisabled")) list.Add(player);
        return list;
    }

    internal static Vector3 Body(Component c)
    {
        var parent = c.GetComponentInParent<EnemyParent>();
        var body = parent ? parent.GetComponentInChildren<EnemyRigidbody>(true) : null;
        return body ? body.transform.position : c.transform.position;
    }

    // The player the creature's vision last reported; before it has reported one, the nearest survivor ahead within its
    // vision distance.
    internal static PlayerAvatar Seen(Component c)
    {
        var vision = c.GetComponent<EnemyVision>();
        if (!vision || vision.onVisionTriggeredPlayer) return vision ? vision.onVisionTriggeredPlayer : null;
        PlayerAvatar nearest = null;
        var range = vision.VisionDistance;
        foreach (var player in Survivors())
        {
            var toPlayer = player.transform.position - c.transform.position;
            if (Vector3.Dot(c.transform.forward, toPlayer) <= 0f || toPlayer.magnitude > range) continue;
            nearest = player;
            range = toPlayer.magnitude;
        }
        return nearest;
    }

    internal static float Distance(Component c, PlayerAvatar player) =>
        player ? Vector3.Distance(Body(c), player.transform.position) : float.MaxValue;

    // A plain box shape (mesh, renderer, collider) for a creature part.
    internal static void Shape(GameObject part)
    {
        part.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(Vector3.one);
        part.AddComponent<MeshRenderer>();
        part.AddComponent<BoxCollider>();
    }

    internal static float Yaw(Vector3 direction) => (float)(Math.Atan2(direction.x, direction.z) * 180.0 / Math.PI);

    internal static float Pitch(Vector3 direction) =>
        (float)(-Math.Atan2(direction.y, Math.Sqrt(direction.x * direction.x + direction.z * direction.z)) * 180.0 / Math.PI);

    internal static Quaternion FaceYaw(Vector3 from, Vector3 to) => Quaternion.Euler(0f, Yaw(to - from), 0f);

    internal static FieldInfo StateField(Type type)
    {
        for (; type != null; type = type.BaseType)
        {
            var field = type.GetField("currentState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field != null) return field.FieldType.IsEnum ? field : null;
        }
        return null;
    }

    // The creature's controller, found as the plug-in finds it.
    internal static MonoBehaviour Controller(Enemy enemy)
    {
        foreach (var behaviour in enemy.GetComponents<MonoBehaviour>())
            if (behaviour && behaviour.GetType().Name.StartsWith("Enemy", StringComparison.Ordinal) && StateField(behaviour.GetType()) != null)
                return behaviour;
        return enemy.GetComponentInChildren<EnemyHeadController>(true);
    }

    internal static Type StateType(MonoBehaviour controller) =>
        StateField(controller.GetType())?.FieldType ?? (controller is EnemyHeadController ? typeof(EnemyState) : null);

    internal static string State(MonoBehaviour controller)
    {
        var field = StateField(controller.GetType());
        return field != null ? field.GetValue(controller).ToString() : controller.GetComponentInParent<Enemy>().CurrentState.ToString();
    }

    // The native setter: UpdateState, else StateSet, else SetState, with one parameter of the state enum.
    internal static MethodInfo Setter(Type type, Type state)
    {
        foreach (var name in new[] { "UpdateState", "StateSet", "SetState" })
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (method.Name == name && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == state)
                    return method;
        return null;
    }

    internal static bool HasState(MonoBehaviour controller, string name)
    {
        var type = controller ? StateType(controller) : null;
        return type != null && Enum.IsDefined(type, name);
    }

    // Asks the controller's own setter for a state (so the plug-in's guards see the call).
    internal static bool SetState(MonoBehaviour controller, string name)
    {
        if (!HasState(controller, name)) return false;
        var type = StateType(controller);
        var setter = Setter(controller.GetType(), type);
        if (setter == null) return false;
        Invoke(setter, controller, Enum.Parse(type, name));
        return true;
    }

    internal static object Invoke(MethodInfo method, object target, params object[] args)
    {
        try { return method.Invoke(target, args); }
        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    // Calls the first parameterless method declared with one of these names on a component of the creature.
    internal static bool Notify(Component source, params string[] names)
    {
        foreach (var behaviour in source.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (!behaviour) continue;
            foreach (var name in names)
            {
                var method = behaviour.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method == null) continue;
                Invoke(method, behaviour);
                return true;
            }
        }
        return false;
    }

    internal static NavMeshQueryFilter Filter(NavMeshAgent agent)
    {
        var filter = new NavMeshQueryFilter();
        filter.agentTypeID = agent ? agent.agentTypeID : 0;
        filter.areaMask = agent ? agent.areaMask : -1;
        return filter;
    }

    internal static string Format(Vector3 v) =>
        string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", v.x, v.y, v.z);

    // A group director moves its members to points around a position on the floor.
    internal static bool GroupPosition(List<MonoBehaviour> members, List<Vector3> destinations, Vector3 position)
    {
        var all = true;
        for (var i = 0; i < members.Count; i++)
        {
            var wanted = position + new Vector3((i % 3 - 1) * 1.2f, 0f, i / 3 * 1.2f);
            var member = members[i];
            var agent = member ? member.GetComponent<NavMeshAgent>() : null;
            if (!member || !NavMesh.SamplePosition(wanted, out var hit, 3f, Filter(agent))) { all = false; continue; }
            destinations[i] = hit.position;
            var navigation = member.GetComponent<EnemyNavMeshAgent>();
            if (navigation && navigation.isActiveAndEnabled) navigation.SetDestination(hit.position);
        }
        return all && members.Count > 0;
    }

    // Where a group goes to leave: the level point farthest from its members, else 20 m on.
    internal static Vector3 LeavePoint(List<MonoBehaviour> members)
    {
        var center = Vector3.zero;
        var count = 0;
        foreach (var m in members) if (m) { center = center + m.transform.position; count++; }
        if (count > 0) center = center / count;
        var best = center + new Vector3(0f, 0f, 20f);
        var far = -1f;
        foreach (var point in UnityEngine.Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None))
        {
            var d = Vector3.Distance(point.transform.position, center);
            if (d > far) { far = d; best = point.transform.position; }
        }
        return best;
    }

    internal static int Join(List<MonoBehaviour> members, List<Vector3> destinations, MonoBehaviour member)
    {
        members.Add(member);
        destinations.Add(member.transform.position);
        return members.Count - 1;
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState = EnemyState.Spawn;
    public float FreezeTimer;
    public float StunTimer;
    public Transform CenterTransform;

    private void Awake() { if (!CenterTransform) CenterTransform = EnemyKit.Child(transform, "Center", new Vector3(0f, 1f, 0f)); }
    public bool IsStunned() => StunTimer > 0f;

    private void Update()
    {
        if (FreezeTimer > 0f) FreezeTimer -= Time.deltaTime;
        if (StunTimer > 0f && (StunTimer -= Time.deltaTime) <= 0f && CurrentState == EnemyState.Stunned) CurrentState = EnemyState.Idle;
    }
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public GameObject EnableObject;
    public bool SetupDone;
    public bool forceLeave;
    public bool Spawned;
    public float SpawnedTimer = float.PositiveInfinity;

    private void Update()
    {
        if (Spawned && (SpawnedTimer -= Time.deltaTime) <= 0f) Despawn();
    }

    public void SpawnedTimerSet(float _time) { SpawnedTimer = _time; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRPC()
    {
        Spawned = true;
        forceLeave = false;
        SpawnedTimer = float.PositiveInfinity;
        EnableObject.SetActive(true);
        var enemy = EnableObject.GetComponent<Enemy>();
        enemy.CurrentState = EnemyState.Spawn;
        var controller = EnemyKit.Controller(enemy);
        if (controller && !(controller is EnemyHeadController)) EnemyKit.SetState(controller, "Spawn");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        var view = EnableObject ? EnableObject.GetComponent<PhotonView>() : null;
        if (view && PhotonNetwork.InRoom) view.RPC("DespawnRPC", RpcTarget.Others);
        DespawnRPC();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnRPC()
    {
        Spawned = false;
        var enemy = EnableObject.GetComponent<Enemy>();
        if (enemy) enemy.CurrentState = EnemyState.Despawn;
        EnableObject.SetActive(false);
    }
}

public class EnemyVision : MonoBehaviour
{
    public Transform VisionTransform;
    public float VisionDistance = 20f;
    public float onVisionTriggeredDistance;
    public PlayerAvatar onVisionTriggeredPlayer;
    public int onVisionTriggeredID;
    public bool onVisionTriggeredCulled;
    public bool onVisionTriggeredNear;

    private void Awake() { if (!VisionTransform) VisionTransform = EnemyKit.Child(transform, "Vision", new Vector3(0f, 1.5f, 0f)); }

    // Stores who was seen and runs the controller's declared vision callback at once.
    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        onVisionTriggeredID = playerID;
        onVisionTriggeredPlayer = player;
        onVisionTriggeredCulled = culled;
        onVisionTriggeredNear = playerNear;
        if (player) onVisionTriggeredDistance = Vector3.Distance(VisionTransform.position, player.transform.position);
        EnemyKit.Notify(this, "OnVision", "OnVisionTrigger", "OnVisionTriggered");
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public float rangeMultiplier = 1f;
    public Vector3 onInvestigateTriggeredPosition;
    public bool onInvestigateTriggeredPathfindOnly;

    // A sound reached the creature: the controller's OnInvestigate hears it; without one, a resting creature
    // whose states include Investigate goes to look.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(Vector3 position, bool _pathFindOnly)
    {
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggeredPathfindOnly = _pathFindOnly;
        if (EnemyKit.Notify(this, "OnInvestigate")) return;
        var enemy = GetComponent<Enemy>();
        var controller = enemy ? EnemyKit.Controller(enemy) : null;
        if (!controller || !EnemyKit.HasState(controller, "Investigate")) return;
        var state = EnemyKit.State(controller);
        if (state != "Idle" && state != "Roam" && state != "Roaming" && state != "Investigate") return;
        EnemyKit.SetState(controller, "Investigate");
        var navigation = GetComponent<EnemyNavMeshAgent>();
        if (navigation) navigation.SetDestination(position);
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public Vector3 Destination;
    public float StopTimer;
    public float OverrideTimer;
    public float DefaultSpeed;
    private bool pending;

    private void Awake()
    {
        Agent = GetComponent<NavMeshAgent>();
        if (Agent) DefaultSpeed = Agent.speed;
    }

    private void Update() { AgentMove(); }

    // The per-frame movement step: runs the timers and resumes the path after a timed stop.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AgentMove()
    {
        if (!Agent) return;
        if (OverrideTimer > 0f && (OverrideTimer -= Time.deltaTime) <= 0f) Agent.speed = DefaultSpeed;
        if (StopTimer > 0f && (StopTimer -= Time.deltaTime) <= 0f && pending) SetDestination(Destination);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDestination(Vector3 _position)
    {
        Destination = _position;
        pending = StopTimer > 0f;
        if (!pending && Agent && Agent.enabled) Agent.SetDestination(_position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetPath()
    {
        pending = false;
        if (Agent && Agent.enabled) Agent.ResetPath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop(float _time)
    {
        StopTimer = _time;
        pending = false;
        if (Agent && Agent.enabled) Agent.ResetPath();
    }

    public void OverrideAgent(float _speed, float _acceleration, float _time)
    {
        if (!Agent) return;
        Agent.speed = _speed;
        OverrideTimer = _time;
    }

    // Whether a complete path leads to the floor point near the target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanReach(Vector3 _target, float _range)
    {
        if (!Agent || !Agent.enabled || !NavMesh.SamplePosition(_target, out var hit, _range, EnemyKit.Filter(Agent))) return false;
        var path = new NavMeshPath();
        return Agent.CalculatePath(hit.position, path) && path.status == NavMeshPathStatus.PathComplete;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public bool frozen;
    public bool grabbed;
    public float notMovingTimer;
    private Vector3 last;

    // Counts how long the body has stood still while its agent has somewhere to go.
    private void Update()
    {
        var now = transform.position;
        var moved = (now - last).sqrMagnitude > 1e-6f;
        last = now;
        var agent = GetComponentInParent<NavMeshAgent>();
        notMovingTimer = !moved && agent && agent.enabled && agent.hasPath ? notMovingTimer + Time.deltaTime : 0f;
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public bool dead;
    public bool deadImpulse;

    public void Hurt(int _damage)
    {
        if (dead) return;
        health -= _damage;
        if (health <= 0) dead = deadImpulse = true;
    }
}

public class EnemyJump : MonoBehaviour
{
    public bool jumping;
    public bool jumpingDelay;
    public bool landDelay;
    public float timeSinceJumped = 10f;

    private void Update() { if (!jumping) timeSinceJumped += Time.deltaTime; else timeSinceJumped = 0f; }
}

public class EnemyStateLookUnder : MonoBehaviour
{
    public bool WaitDone;
    public float waitTimer;

    // Reaching under cover takes a second of LookUnder.
    private void Update()
    {
        var enemy = GetComponent<Enemy>();
        waitTimer = enemy && enemy.CurrentState == EnemyState.LookUnder ? waitTimer + Time.deltaTime : 0f;
        WaitDone = waitTimer >= 1f;
    }
}

public class EnemyOnScreen : MonoBehaviour
{
    public bool OnScreenAny;
    public bool OnScreenLocal;
    public readonly List<PlayerAvatar> OnScreenPlayers = new List<PlayerAvatar>();
    public float ViewAngle = 50f;
    public float ViewDistance = 30f;
    private int generation;

    private void OnEnable() { generation++; StartCoroutine(Logic()); }

    public bool GetOnScreen(PlayerAvatar _player) => _player && OnScreenPlayers.Contains(_player);

    // Every frame: which players see the creature. The local player counts only behind its own test, seen from
    // this client's screen (the main camera) when there is one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator Logic()
    {
        var run = generation;
        while (run == generation && this && isActiveAndEnabled)
        {
            OnScreenPlayers.Clear();
            OnScreenLocal = false;
            foreach (var player in SemiFunc.PlayerGetList() ?? new List<PlayerAvatar>())
                if (player != PlayerAvatar.instance && Sees(player)) OnScreenPlayers.Add(player);
            if (PlayerAvatar.instance)
            {
                OnScreenLocal = Sees(PlayerAvatar.instance, Camera.main ? Camera.main.transform : null);
                if (OnScreenLocal) OnScreenPlayers.Add(PlayerAvatar.instance);
            }
            OnScreenAny = OnScreenPlayers.Count > 0;
            yield return null;
        }
    }

    private bool Sees(PlayerAvatar player, Transform screen = null)
    {
        if (!player || !screen && EnemyKit.Flag(player, "isDisabled")) return false;
        var eye = screen ? screen : player.PlayerVisionTarget && player.PlayerVisionTarget.VisionTransform ? player.PlayerVisionTarget.VisionTransform : player.transform;
        var enemy = GetComponent<Enemy>();
        var toward = (enemy && enemy.CenterTransform ? enemy.CenterTransform.position : transform.position) - eye.position;
        var distance = toward.magnitude;
        if (distance < 0.01f || distance > ViewDistance || Vector3.Angle(eye.forward, toward) > ViewAngle) return false;
        var parent = GetComponentInParent<EnemyParent>();
        foreach (var hit in Physics.RaycastAll(eye.position, toward / distance, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            if (hit.collider && hit.collider.GetComponentInParent<EnemyParent>() != parent && hit.collider.GetComponentInParent<PlayerAvatar>() != player)
                return false;
        return true;
    }
}

// A director of a group kind (EnemyBang, EnemyGnome): the factory joins members through it.
// The part the two group directors share; each declares its own state, setter and position call, which the
// plug-in patches.
public abstract class EnemyGroupDirector : MonoBehaviour
{
    public List<Vector3> destinations = new List<Vector3>();
    public List<MonoBehaviour> members = new List<MonoBehaviour>();
    protected bool leaveImpulse;

    // A new Leave state picks the group's escape point on the director's next update, after the change is known.
    private void Update() { if (leaveImpulse) { leaveImpulse = false; Place(EnemyKit.LeavePoint(members)); } }

    protected abstract bool Place(Vector3 position);
    internal int Join(MonoBehaviour member) => EnemyKit.Join(members, destinations, member);
}

public class EnemyBangDirector : EnemyGroupDirector
{
    public enum State { Idle, Roam, Investigate, AttackSet, Attack, Leave }
    public static EnemyBangDirector instance;
    public State currentState;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) { currentState = _state; leaveImpulse = _state == State.Leave; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetPosition(Vector3 _position) => EnemyKit.GroupPosition(members, destinations, _position);

    protected override bool Place(Vector3 position) => SetPosition(position);
}

public class EnemyGnomeDirector : EnemyGroupDirector
{
    public enum State { Idle, Roam, Investigate, AttackSet, Attack, Leave }
    public static EnemyGnomeDirector instance;
    public State currentState;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) { currentState = _state; leaveImpulse = _state == State.Leave; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetPosition(Vector3 _position) => EnemyKit.GroupPosition(members, destinations, _position);

    protected override bool Place(Vector3 position) => SetPosition(position);
}

public static class EnemyFactory
{
    private static int nextId = 101;
    private static readonly List<EnemyParent> spawned = new List<EnemyParent>();

    static EnemyFactory() { Engine.Resetting += () => { nextId = 101; spawned.Clear(); }; }

    private static Type Kind(string kind)
    {
        foreach (var name in new[] { kind, "Enemy" + kind })
        {
            var type = typeof(Enemy).Assembly.GetType(name, false, true);
            if (type != null && typeof(MonoBehaviour).IsAssignableFrom(type) && type.Name.StartsWith("Enemy", StringComparison.Ordinal)
                && (EnemyKit.StateField(type) != null || type == typeof(EnemyHeadController)))
                return type;
        }
        return null;
    }

    // Builds the creature as the host game does and spawns it; returns its network id.
    public static int Spawn(string kind, Vector3 position, string state)
    {
        var type = Kind(kind) ?? throw new ArgumentException("unknown creature kind " + kind);
        var id = nextId++;
        var root = new GameObject(type.Name + " " + id);
        root.transform.position = position;
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = type.Name.Substring(5);
        var holder = new GameObject("Enable");
        holder.SetActive(false);
        holder.transform.SetParent(root.transform, false);
        parent.EnableObject = holder;
        holder.AddComponent<Enemy>();
        var controller = (MonoBehaviour)holder.AddComponent(type);
        holder.AddComponent<EnemyVision>();
        holder.AddComponent<EnemyStateInvestigate>();
        holder.AddComponent<NavMeshAgent>();
        holder.AddComponent<EnemyNavMeshAgent>();
        holder.AddComponent<EnemyHealth>();
        holder.AddComponent<EnemyJump>();
        holder.AddComponent<EnemyOnScreen>();
        holder.AddComponent<EnemyStateLookUnder>();
        var view = holder.AddComponent<PhotonView>();
        view.ViewID = id;
        view.OwnerActorNr = 1;
        var body = new GameObject("Body");
        body.transform.SetParent(holder.transform, false);
        body.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        body.AddComponent<EnemyRigidbody>();
        EnemyKit.Shape(body);
        parent.SetupDone = true;
        var director = Director(type);
        if (director != null)
        {
            var index = director.Join(controller);
            type.GetField("directorIndex", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(controller, index);
        }
        parent.SpawnRPC();
        spawned.Add(parent);
        var fallback = EnemyKit.HasState(controller, "Idle") ? "Idle" : Enum.GetNames(EnemyKit.StateType(controller))[0];
        if (state != null && !EnemyKit.HasState(controller, state)) Engine.Print($"creature {id} {type.Name} has no state {state}");
        EnemyKit.SetState(controller, state != null && EnemyKit.HasState(controller, state) ? state : fallback);
        var enemy = holder.GetComponent<Enemy>();
        if (enemy.CurrentState == EnemyState.Spawn) enemy.CurrentState = EnemyState.Idle;
        return id;
    }

    private static EnemyGroupDirector Director(Type type)
    {
        if (type == typeof(EnemyBang))
            return EnemyBangDirector.instance ? EnemyBangDirector.instance : new GameObject("EnemyBangDirector").AddComponent<EnemyBangDirector>();
        if (type == typeof(EnemyGnome))
            return EnemyGnomeDirector.instance ? EnemyGnomeDirector.instance : new GameObject("EnemyGnomeDirector").AddComponent<EnemyGnomeDirector>();
        return null;
    }

    public static Enemy Find(int id)
    {
        foreach (var parent in spawned)
        {
            var view = parent ? parent.GetComponentInChildren<PhotonView>(true) : null;
            if (view && view.ViewID == id) return parent.GetComponentInChildren<Enemy>(true);
        }
        return null;
    }

    // The creature's own AI asks its native setter (or its group's director) for a state.
    public static void Ai(int id, string state)
    {
        var enemy = Find(id);
        if (!enemy) { Engine.Print($"no creature {id}"); return; }
        var controller = EnemyKit.Controller(enemy);
        var kind = controller.GetType().Name;
        var director = controller is EnemyBang ? (EnemyGroupDirector)EnemyBangDirector.instance : controller is EnemyGnome ? EnemyGnomeDirector.instance : null;
        var asked = false;
        if (director && EnemyKit.HasState(director, state)) asked = EnemyKit.SetState(director, state);
        if (EnemyKit.HasState(controller, state)) asked = EnemyKit.SetState(controller, state) || asked;
        if (!asked) { Engine.Print($"creature {id} {kind} has no state {state}"); return; }
        var now = EnemyKit.State(controller);
        Engine.Print($"ai {id} {kind} {state}: " + (now == state || !EnemyKit.HasState(controller, state) ? "done" : "refused, state=" + now));
    }

    // The creature's own AI calls a method by name, with default arguments: on its controller, else on the first of its
    // components that declares it.
    public static void Native(int id, string method)
    {
        var enemy = Find(id);
        if (!enemy) { Engine.Print($"no creature {id}"); return; }
        var controller = EnemyKit.Controller(enemy);
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        MonoBehaviour target = controller;
        var found = controller.GetType().GetMethod(method, all);
        foreach (var component in enemy.GetComponentsInChildren<MonoBehaviour>(true))
            if (found == null && (found = component.GetType().GetMethod(method, all | BindingFlags.DeclaredOnly)) != null) target = component;
        if (found == null) { Engine.Print($"creature {id} {controller.GetType().Name} has no method {method}"); return; }
        var parameters = found.GetParameters();
        var arguments = new object[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
            arguments[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue
                : parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null;
        var result = found.Invoke(target, arguments);
        Engine.Print($"native {id} {target.GetType().Name}.{method}" + (found.ReturnType == typeof(void) ? "" : ": " + (result is bool b ? b ? "true" : "false" : result))
                     + $", state={EnemyKit.State(controller)}");
    }

    public static IEnumerable<string> Status()
    {
        var lines = new List<string>();
        foreach (var parent in spawned)
        {
            var enemy = parent ? parent.GetComponentInChildren<Enemy>(true) : null;
            if (!enemy) continue;
            var controller = EnemyKit.Controller(enemy);
            var view = enemy.GetComponent<PhotonView>();
            var screen = enemy.GetComponent<EnemyOnScreen>();
            var seen = new List<string>();
            if (screen && enemy.gameObject.activeInHierarchy)
                foreach (var player in screen.OnScreenPlayers)
                    if (player) seen.Add(player.photonView ? player.photonView.OwnerActorNr.ToString(CultureInfo.InvariantCulture) : player.name);
            lines.Add($"creature {view.ViewID} {controller.GetType().Name} state={EnemyKit.State(controller)} pos={EnemyKit.Format(enemy.transform.position)} " +
                      $"rot={EnemyKit.Format(enemy.transform.eulerAngles)} onscreen={(seen.Count > 0 ? string.Join(",", seen) : "none")}" +
                      (enemy.CurrentState == EnemyState.Despawn ? " despawned" : ""));
        }
        return lines;
    }
}

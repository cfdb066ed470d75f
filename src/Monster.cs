/*
 * Wraps one native Enemy: the constructor finds its state controller and sibling components once,
 * and the properties then read live native state through reflection. Readiness is layered, with
 * Alive inside Available, Available inside CanAct and CanAct inside CanSteer, while CanAttack lets
 * a grabbed tick attack. Steer turns stick input and a yaw into a short navmesh destination plus a
 * facing. Find builds every usable monster in Id order.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace RepoPvp;

internal sealed class Monster {
    /// <summary>
    /// Per-type cache for OptionalField; a null result is stored too, so a type lacking the field
    /// is searched only once.
    /// </summary>
    private static readonly Dictionary<System.Type, FieldInfo> StateFields = new();
    private static readonly Dictionary<System.Type, FieldInfo> RotationFields = new();
    private static readonly FieldInfo ForceLeaveField =
        AccessTools.Field(typeof(EnemyParent), "forceLeave");
    private static readonly FieldInfo SetupDoneField =
        AccessTools.Field(typeof(EnemyParent), "SetupDone");
    private static readonly FieldInfo FrozenField =
        AccessTools.Field(typeof(EnemyRigidbody), "frozen");
    private static readonly FieldInfo GrabbedField =
        AccessTools.Field(typeof(EnemyRigidbody), "grabbed");
    private static readonly FieldInfo BangDirector = AccessTools.Field(typeof(EnemyBangDirector), "instance");
    private static readonly FieldInfo GnomeDirector = AccessTools.Field(typeof(EnemyGnomeDirector), "instance");
    private static readonly FieldInfo HealthDead = AccessTools.Field(typeof(EnemyHealth), "dead");
    private static readonly FieldInfo HealthDying = AccessTools.Field(typeof(EnemyHealth), "deadImpulse");
    /// <summary>
    /// Walks up the base types using DeclaredOnly at each level, so private fields declared on a
    /// base class are still found.
    /// </summary>
    private static FieldInfo OptionalField(System.Type type, string name, Dictionary<System.Type, FieldInfo> cache) {
        if (!cache.TryGetValue(type, out var field)) {
            for (var probe = type; probe != null && field == null; probe = probe.BaseType)
                field = probe.GetField(name, BindingFlags.Instance | BindingFlags.Public |
                                              BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            cache[type] = field;
        }
        return field;
    }

    /// <summary>
    /// Bang and Gnome share a static director read from the director type's instance field; every
    /// other kind has none.
    /// </summary>
    private object Director => Kind == "EnemyBang" ? BangDirector?.GetValue(null) :
        Kind == "EnemyGnome" ? GnomeDirector?.GetValue(null) : null;
    internal bool GroupControlled => Kind == "EnemyBang" || Kind == "EnemyGnome";

    internal bool TryGroupDestination(out Vector3 destination) {
        // Reads the director's destinations list and this controller's directorIndex, passing -1
        // as the last argument; an index outside the list gives false.
        var points = NativeActions.Read<List<Vector3>>(Director, "destinations");
        var index = NativeActions.Read<int>(Controller, "directorIndex", -1);
        if (points != null && index >= 0 && index < points.Count) {
            destination = points[index];
            return true;
        }
        destination = default;
        return false;
    }

    internal string GroupState {
        get {
            var director = Director as MonoBehaviour;
            // The director's currentState is reported by its enum name, which RetreatRequested
            // compares with "Leave"; without a director this is null.
            return director ? AccessTools.Field(director.GetType(), "currentState")
                ?.GetValue(director)?.ToString() : null;
        }
    }

    internal bool RetreatRequested =>
        (Parent && ForceLeaveField?.GetValue(Parent) is bool requested && requested) ||
        GroupState == "Leave" || SpeciesControls.RetreatRequested(this);
    internal readonly Enemy Enemy;
    internal readonly MonoBehaviour Controller;
    internal readonly FieldInfo StateField;
    internal readonly FieldInfo RotationField;
    internal readonly EnemyParent Parent;
    internal readonly EnemyVision Vision;
    internal readonly EnemyStateInvestigate Hearing;
    internal readonly EnemyNavMeshAgent Navigation;
    internal readonly NavMeshAgent Agent;
    internal readonly EnemyRigidbody Body;
    internal readonly int Id;
    internal readonly string Kind;
    internal readonly string Name;
    /// <summary>
    /// Prefers the controller's own currentState name and falls back to Enemy.CurrentState; it is
    /// null once the Enemy is destroyed.
    /// </summary>
    internal string State => Enemy
        ? StateField != null && Controller ? StateField.GetValue(Controller)?.ToString()
            : Enemy.CurrentState.ToString()
        : null;
    internal bool Blind => Kind == "EnemyHunter";
    internal bool Deaf => !Hearing || Hearing.rangeMultiplier <= 0f;

    /// <summary>
    /// Requires finished setup and an EnableObject active in the hierarchy, and counts a set dead
    /// or deadImpulse health flag as not alive.
    /// </summary>
    internal bool Alive =>
        Enemy && Parent && (bool)SetupDoneField.GetValue(Parent) &&
        Parent.EnableObject && Parent.EnableObject.activeInHierarchy && Enemy.isActiveAndEnabled && !DeadHealth();
    internal bool Available =>
        Alive && SpawnLifecycle.Ready(Parent) && !RetreatRequested && Enemy.CurrentState != EnemyState.Despawn &&
        !ControlRules.IsUnavailable(State);
    internal bool Stationary => Kind == "EnemyCeilingEye" || Kind == "EnemyThinMan" ||
                                Kind == "EnemyHeartHugger";
    internal bool CanAct =>
        Available && !Enemy.IsStunned() && Enemy.FreezeTimer <= 0f &&
        (!Body || (!(bool)FrozenField.GetValue(Body) && !(bool)GrabbedField.GetValue(Body)));
    /// <summary>
    /// Only EnemyTick may attack while grabbed, and its rigidbody must still not be frozen.
    /// </summary>
    internal bool CanAttack =>
        CanAct || (Kind == "EnemyTick" && Available && !Enemy.IsStunned() && Enemy.FreezeTimer <= 0f &&
                   (!Body || !(bool)FrozenField.GetValue(Body)));
    internal bool CanSteer =>
        !Stationary && CanAct &&
        (ControlRules.CanSteer(State) || ControlRules.SteeringStance(Kind, State) ||
         (Kind == "EnemyShadow" && State == "ChooseTarget"));
    internal Transform Eye => Vision && Vision.VisionTransform ? Vision.VisionTransform :
        Enemy && Enemy.CenterTransform ? Enemy.CenterTransform : Enemy.transform;

    private bool DeadHealth() {
        var health = Enemy.GetComponent<EnemyHealth>();
        return health && ((bool)HealthDead.GetValue(health) || (bool)HealthDying.GetValue(health));
    }

    internal Monster(Enemy enemy) {
        Enemy = enemy;
        Parent = enemy.GetComponentInParent<EnemyParent>();
        Body = Parent ? Parent.GetComponentInChildren<EnemyRigidbody>(true) : null;
        Vision = enemy.GetComponent<EnemyVision>();
        Hearing = enemy.GetComponent<EnemyStateInvestigate>();
        Navigation = enemy.GetComponent<EnemyNavMeshAgent>();
        Agent = enemy.GetComponent<NavMeshAgent>();
        // The first component whose type name starts with Enemy and has an enum currentState
        // becomes the Controller; a non-enum field of that name is skipped.
        foreach (var behaviour in enemy.GetComponents<MonoBehaviour>()) {
            if (!behaviour) { continue; }
            var field = OptionalField(behaviour.GetType(), "currentState", StateFields);
            if (field != null && field.FieldType.IsEnum &&
                behaviour.GetType().Name.StartsWith("Enemy")) {
                Controller = behaviour;
                StateField = field;
                break;
            }
        }
        // Failing that, an EnemyHeadController among the children, inactive ones included, is
        // used, and Kind takes its type name.
        if (!Controller) { Controller = enemy.GetComponentInChildren<EnemyHeadController>(true); }
        Kind = Controller ? Controller.GetType().Name : enemy.GetType().Name;
        RotationField = Controller ? OptionalField(Controller.GetType(), "rotationTarget", RotationFields) : null;
        var view = enemy.GetComponent<PhotonView>();
        // Uses the network ViewID when it is present and nonzero, otherwise the local instance id,
        // which other clients do not share.
        Id = view && view.ViewID != 0 ? view.ViewID : enemy.GetInstanceID();
        Name = Parent ? Parent.enemyName : Kind;
    }

    internal void Steer(Vector2 input, float yaw, float delta) {
        if (!CanSteer) { return; }
        var rotation = Quaternion.Euler(0f, yaw, 0f);
        var direction = rotation * new Vector3(input.x, 0f, input.y);
        // Oogly in CeilingRoam is steered by SpeciesControls and returns before navmesh pathing
        // and rotation.
        if (Controller is EnemyOogly oogly && State == "CeilingRoam") {
            SpeciesControls.SteerOogly(oogly, direction);
            return;
        }
        if (!Navigation || !Agent || !Agent.enabled || !Agent.isOnNavMesh) { return; }

        Navigation.Stop(0f);
        if (direction.sqrMagnitude > 0.001f) {
            // The target lies ahead by 40% of agent speed, at least 0.5: speed 3.5 gives 1.4
            // units. It is then snapped to the navmesh within 0.75 using the agent's own type and
            // area mask.
            var distance = Mathf.Max(0.5f, Agent.speed * 0.4f);
            var desired = Enemy.transform.position + direction.normalized * distance;
            var filter = new NavMeshQueryFilter {
                agentTypeID = Agent.agentTypeID,
                areaMask = Agent.areaMask
            };
            if (NavMesh.SamplePosition(desired, out var sample, 0.75f, filter)) {
                // Throttled kinds set a new destination only when no path is pending and there is
                // no path or the sample moved more than 0.25 units (0.0625 squared). Other kinds
                // set it on every call.
                var throttledPath = Controller is EnemySnatcher snatcher &&
                                    SpeciesControls.OnCeiling(snatcher) ||
                                    ControlRules.AutomaticStance(Kind) || Kind == "EnemyValuableThrower";
                if (!throttledPath || (!Agent.pathPending && (!Agent.hasPath ||
                                                             (Agent.destination - sample.position).sqrMagnitude > 0.0625f))) {
                    Agent.SetDestination(sample.position);
                }
            } else {
                // With no navmesh point near the target, or no input, the path is cleared and the
                // enemy halts.
                Agent.ResetPath();
            }
        } else { Agent.ResetPath(); }
        // Facing follows the yaw even without movement; a Quaternion rotationTarget on the
        // controller is set as well.
        Enemy.transform.rotation = rotation;
        if (RotationField?.FieldType == typeof(Quaternion)) {
            RotationField.SetValue(Controller, rotation);
        }
    }

    /// <summary>
    /// Enemies lacking a Controller or EnemyParent are dropped, and sorting by Id gives a stable
    /// order.
    /// </summary>
    internal static List<Monster> Find() {
        var found = new List<Monster>();
        foreach (var enemy in Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None)) {
            var monster = new Monster(enemy);
            if (monster.Controller && monster.Parent) { found.Add(monster); }
        }
        found.Sort((a, b) => a.Id.CompareTo(b.Id));
        return found;
    }
}

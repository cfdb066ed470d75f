/*
 * Turns a player's attack button press on a possessed creature into that creature's own attack
 * behaviour. TryPerform turns the creature toward the given yaw and then dispatches by type: the
 * shotgun hunter has its own path, and other kinds go through SpeciesAction and then
 * SpecialAction, keyed by kind name. Each branch checks the creature's current state name and
 * picks a survivor with a cone-and-line-of-sight search. It then hands that survivor to the
 * creature's own logic by writing fields, invoking methods by name through reflection or faking a
 * vision trigger, and usually switches state through a reflected state setter. Field and setter
 * lookups are cached per type in two static dictionaries shared by every caller, and each entry
 * point reports a bool plus a player-facing message through an out parameter.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
namespace RepoPvp;

internal static class NativeActions
{
    /// <summary>
    /// Per-thread counter raised only around the hunter's hearing call, so SuppressEcho is true
    /// exactly while that injected sound is being processed on this thread.
    /// </summary>
    [ThreadStatic] static int targetingDepth;
    /// <summary>
    /// Cache keyed by (declaring runtime type, field name); a failed lookup is stored as null too,
    /// so a missing field is searched for only once per type.
    /// </summary>
    static readonly Dictionary<(Type, string), FieldInfo> fields = [];
    /// <summary>
    /// Cache of the state-setting method per controller type; null is cached as well, so a type
    /// with no usable setter is not scanned again.
    /// </summary>
    static readonly Dictionary<Type, MethodInfo> setters = [];
    /// <summary>
    /// Lets other code tell a sound injected by Hunter from one the game produced itself; the
    /// counter nests, so it stays true until every enclosing call has unwound.
    /// </summary>
    internal static bool SuppressEcho => targetingDepth > 0;
    /// <summary>
    /// Entry point for a button press: refuses immobilized creatures, then runs the chosen branch
    /// inside a ManualAttacks request and returns that branch's result and message unchanged.
    /// </summary>
    internal static bool TryPerform(Monster monster, byte action, float yaw, float pitch, out string message)
    {
        if (!monster.CanAttack) { message = "This creature is immobilized."; return false; }
        // The request is disposed only when TryPerform returns, so it spans whichever species
        // branch runs below, including any state changes that branch makes.
        using var _ = new ManualAttacks.Request(monster.Controller);
        // Zero movement with the given yaw turns the creature in place for one frame's delta time,
        // so the attack starts facing where the player aims.
        if (monster.CanSteer) monster.Steer(Vector2.zero, yaw, Time.deltaTime);
        if (monster.Controller is EnemyHunter) return Hunter(monster, action, yaw, pitch, out message);
        return SpeciesAction(monster, action, yaw, pitch, out message);
    }
    /// <summary>
    /// Fires the hunter's shotgun by planting a sound at the aim point through its hearing,
    /// expecting that to move it into Investigate, then forcing it into Aim.
    /// </summary>
    static bool Hunter(Monster monster, byte action, float yaw, float pitch, out string message)
    {
        if (action != ControlRules.Primary)
        {
            message = "Use the primary button to fire the shotgun.";
            return false;
        }

        var state = monster.State;
        // Any state outside these four means a shot or reload is still under way, so the press is
        // refused as recovering.
        if (state is not ("Idle" or "Roam" or "InvestigateWalk" or "ShootEnd"))
        {
            message = "The shotgun is recovering.";
            return false;
        }

        // In ShootEnd, a true stateImpulse means the end state has only just begun; if the field
        // cannot be read, the fallback false lets the shot proceed.
        if (state == "ShootEnd" && Read(monster.Controller!, "stateImpulse", false))
        {
            message = "The shotgun is cycling.";
            return false;
        }

        if (!monster.Hearing)
        {
            message = "The shotgun is unavailable.";
            return false;
        }

        if (monster.CanSteer) monster.Steer(Vector2.zero, yaw, Time.deltaTime);
        // The aim point is the first surface hit within 50 metres along the player's yaw and
        // pitch, or the point 50 metres out if nothing is hit.
        var target = AimPoint(monster, yaw, pitch, 50f);
        // Raised before and lowered in finally, so an exception from Set cannot leave SuppressEcho
        // stuck at true.
        targetingDepth++;
        try
        {
            monster.Hearing.Set(target, false);
        }
        finally
        {
            targetingDepth--;
        }

        // The hearing call must have moved the creature into Investigate by the time it returns;
        // any other state means the sound was ignored and Aim is not forced.
        if (monster.State != "Investigate")
        {
            message = "The shotgun is recovering.";
            return false;
        }

        // Fails when the state enum has no Aim member or no setter method was found, in which case
        // the creature is left in Investigate.
        if (!SetState(monster, "Aim"))
        {
            message = "The shotgun is unavailable.";
            return false;
        }

        message = "Aiming the shotgun.";
        return true;
    }

    /// <summary>
    /// Casts a ray through every layer except UI, ignoring triggers, and returns the nearest hit
    /// that is neither part of this creature nor the object it holds. For example, yaw 90 and pitch
    /// 0 give direction +X, and with no hit the result is the eye position plus (range, 0, 0).
    /// </summary>
    internal static Vector3 AimPoint(Monster monster, float yaw, float pitch, float range)
    {
        var origin = monster.Eye.position;
        // In Unity a positive pitch about X tilts forward downward, so pitch 30 aims 30 degrees
        // below the horizon.
        var direction = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
        var hits = Physics.RaycastAll(origin, direction, range,
            ~LayerMask.GetMask("UI"), QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no guaranteed order, so they are sorted nearest first before
        // the first acceptable one is taken.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        // Only the valuable thrower can hold an object; for every other controller held is null
        // and the held-object skip below does nothing.
        var held = monster.Controller is EnemyValuableThrower
            ? Read<PhysGrabObject>(monster.Controller, "valuableTarget") : null;
        foreach (var hit in hits)
        {
            // Colliders under the same EnemyParent belong to the creature itself, including its
            // eye, so they must not stop the ray.
            if (!hit.collider || hit.collider.GetComponentInParent<EnemyParent>() == monster.Parent) continue;
            if (held && hit.collider.GetComponentInParent<PhysGrabObject>() == held) continue;
            return hit.point;
        }

        return origin + direction * range;
    }

    /// <summary>
    /// Switches the controller's state by reflection. The name must be a member of the state
    /// field's enum type; the method is the first of UpdateState, StateSet or SetState taking
    /// exactly one parameter of that enum type. It returns true once the call is made, not once the
    /// state has visibly changed, and returns false before any reflection when the controller,
    /// state field or enum member is missing.
    /// </summary>
    internal static bool SetState(Monster monster, string state)
    {
        if (!monster.Controller
            || monster.StateField == null
            || !Enum.IsDefined(monster.StateField.FieldType, state)) return false;
        var type = monster.Controller.GetType();
        if (!setters.TryGetValue(type, out var setter))
        {
            // Names are tried in this order, so a controller that has both UpdateState and
            // SetState is driven through UpdateState.
            foreach (var name in new[] { "UpdateState", "StateSet", "SetState" })
            {
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public
                                                                           | BindingFlags.NonPublic))
                {
                    var parameters = method.GetParameters();
                    if (method.Name != name || parameters.Length != 1 ||
                        parameters[0].ParameterType != monster.StateField.FieldType) continue;
                    setter = method;
                    break;
                }
                if (setter != null) break;
            }

            // Stored even when null, so the search above runs once per controller type.
            setters[type] = setter;
        }
        if (setter == null) return false;
        // Enum.Parse is case-sensitive here and cannot fail, because IsDefined already confirmed
        // the exact name.
        setter.Invoke(monster.Controller, [Enum.Parse(monster.StateField.FieldType, state)]);
        return true;
    }

    /// <summary>
    /// Picks the survivor the creature is aiming at, or null. A candidate must be alive, enabled,
    /// not a creature body, have a vision target, pass the range check, lie in front, sit inside a
    /// 12-degree cone or within 0.65 metres of the aim line, and be unobstructed. The lowest score,
    /// angle plus one hundredth of distance, wins: 3 degrees at 10 m scores 3.1 and beats 5 degrees
    /// at 2 m, which scores 5.02.
    /// </summary>
    static PlayerAvatar Target(Monster monster, float yaw, float pitch, float range,
                               Func<PlayerAvatar, bool>? rangeCheck = null)
    {
        var origin = monster.Eye.position;
        var direction = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
        PlayerAvatar? best = null;
        var bestScore = float.MaxValue;
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!player || Read<bool>(player, "isDisabled") || Read<bool>(player, "deadSet")
                || TeamBodies.IsMonster(player)|| !player.PlayerVisionTarget) continue;
            var toPlayer = player.PlayerVisionTarget.VisionTransform.position - origin;
            var distance = toPlayer.magnitude;
            // A supplied rangeCheck replaces the default body-to-player distance test entirely;
            // players closer than 0.01 m to the eye are skipped so the division below never uses a
            // near-zero length, and a non-positive dot product means the player is behind the eye.
            if ((rangeCheck != null ? !rangeCheck(player) : Distance(monster, player) > range)
                || distance < .01f || Vector3.Dot(direction, toPlayer) <= 0f) continue;
            var angle = Vector3.Angle(direction, toPlayer);
            // The cross product of the unit direction with toPlayer equals the perpendicular
            // distance from the aim line in metres. At 20 degrees, a player 5 m away is 1.71 m off
            // the line and is rejected, while one 1.5 m away is 0.51 m off and is kept.
            if (angle > 12f && Vector3.Cross(direction, toPlayer).magnitude > .65f) continue;
            var obstructed = false;
            var tumble = Read<PlayerTumble>(player, "tumble");
            // The ray runs from the eye exactly to the player's vision point, and only
            // vision-obstructing layers can block it.
            foreach (var hit in Physics.RaycastAll(origin, toPlayer / distance, distance,
                         SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                // The creature's own colliders never count as cover.
                if (!hit.collider || hit.collider.GetComponentInParent<EnemyParent>() == monster.Parent) continue;
                var visual = hit.collider.GetComponentInParent<PlayerAvatarVisuals>();
                if (visual && visual == player.playerAvatarVisuals) continue;
                var avatarRoot = player.transform.parent;
                // Colliders anywhere under the target's avatar root are ignored, unless they
                // belong to an equippable item, which still blocks the view.
                if (avatarRoot
                    && avatarRoot.name.StartsWith("PlayerAvatar", StringComparison.Ordinal)
                    && hit.collider.transform.IsChildOf(avatarRoot)
                    && !hit.collider.GetComponentInParent<ItemEquippable>()) continue;
                // Because && binds tighter than ||, the PlayerController exemption applies only
                // when the target is the local player; any collider tagged Player, even another
                // survivor's, is ignored as cover.
                if (hit.collider.CompareTag("Player")
                    || hit.collider.GetComponentInParent<PlayerAvatar>() == player
                    || tumble && hit.collider.GetComponentInParent<PlayerTumble>() == tumble
                    || Read<bool>(player, "isLocal")
                    && hit.collider.GetComponentInParent<PlayerController>()) continue;
                obstructed = true;
                break;
            }

            // Angle dominates the score, so distance only breaks near-ties: 100 extra metres cost
            // the same as one degree.
            var score = angle + distance * .01f;
            if (obstructed || score >= bestScore) continue;
            best = player;
            bestScore = score;
        }

        return best;
    }

    /// <summary>
    /// Simulates the creature seeing the player by recording the eye-to-player distance and then
    /// raising the vision trigger. Callers check the state afterwards to learn whether the creature
    /// reacted.
    /// </summary>
    static void Vision(Monster monster, PlayerAvatar player)
    {
        if (!monster.Vision || !player) return;
        Write(monster.Vision, "onVisionTriggeredDistance",
            Vector3.Distance(monster.Eye.position, player.transform.position));
        monster.Vision.VisionTrigger(player.photonView.ViewID, player, false, true);
    }

    /// <summary>
    /// Exact, case-sensitive match of the current state name against any of the given names.
    /// </summary>
    static bool Is(Monster monster, params string[] states) => Array.IndexOf(states, monster.State) >= 0;
    /// <summary>
    /// Measured from the body when there is one, otherwise from the enemy object; this is the
    /// default range used by Target.
    /// </summary>
    static float Distance(Monster monster, PlayerAvatar player) => Vector3.Distance(
        monster.Body ? monster.Body.transform.position : monster.Enemy.transform.position,
        player.transform.position);
    /// <summary>
    /// True while a jump is in progress, about to start or settling after landing; a creature
    /// without an EnemyJump component is never treated as jumping.
    /// </summary>
    static bool Jumping(Monster monster)
    {
        var jump = monster.Enemy.GetComponent<EnemyJump>();
        return jump && (Read<bool>(jump, "jumping") || Read<bool>(jump, "jumpingDelay")
                                                    || Read<bool>(jump, "landDelay"));
    }

    /// <summary>
    /// Picks the success or failure text from the outcome; branches that fail early pass an empty
    /// success text and their own failure text.
    /// </summary>
    static bool Result(bool performed, string success, out string message,
                       string failure = "The action is recovering or its target is out of reach.")
    {
        message = performed ? success : failure;
        return performed;
    }

    /// <summary>
    /// Invokes a method by name, with the overload chosen from the runtime types of the arguments,
    /// so passing 10f looks for a method taking one float. It throws when no such method exists and
    /// returns whatever the method returns.
    /// </summary>
    internal static object? Call(object source, string name, params object?[] values)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        var method = AccessTools.Method(
            source.GetType(),
            name,
            Array.ConvertAll(values, value => value!.GetType()));

        if (method == null)
            throw new MissingMethodException(source.GetType().Name, name);

        return method.Invoke(source, values);
    }

    /// <summary>
    /// Treats a null result or any non-bool result as false.
    /// </summary>
    static bool NativeBool(object source, string name, params object?[] values) =>
        Call(source, name, values) is bool result && result;

    /// <summary>
    /// Points the controller at the survivor by writing the field directly and throws if the field
    /// is missing. In an online room it also sends the named RPC with the player's view ID to the
    /// other clients; offline or outside a room only the local write happens.
    /// </summary>
    static void Assign(Monster monster, PlayerAvatar player, string field, string rpc)
    {
        if (!Write(monster.Controller!, field, player))
            throw new MissingFieldException(monster.Kind, field);
        if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            monster.Controller!.GetComponent<PhotonView>()
                .RPC(rpc, RpcTarget.Others, player.photonView.ViewID);
    }
    /// <summary>
    /// Returns the fallback when the source is null, the field does not exist, or the stored value
    /// is null or not a T. For example, Read on a missing EnemyJump with float.MaxValue as fallback
    /// yields float.MaxValue.
    /// </summary>
    internal static T? Read<T>(object? source, string name, T? fallback = default)
    {
        if (source == null)
            return fallback;

        var field = Field(source.GetType(), name);

        if (field != null && field.GetValue(source) is T value)
            return value;

        return fallback;
    }

    /// <summary>
    /// Returns false only when no field of that name exists on the type or its bases; otherwise the
    /// value is assigned through reflection.
    /// </summary>
    internal static bool Write(object source, string name, object? value)
    {
        var field = Field(source.GetType(), name);

        if (field == null)
            return false;

        field.SetValue(source, value);
        return true;
    }

    /// <summary>
    /// Walks from the runtime type up through its base types with DeclaredOnly, so private fields
    /// declared on a base class are found; the most derived declaration wins.
    /// </summary>
    static FieldInfo? Field(Type type, string name)
    {
        if (!fields.TryGetValue((type, name), out var field))
        {
            // The loop stops at the first type declaring the field, or once the hierarchy is
            // exhausted, leaving field null.
            for (var current = type; current != null && field == null; current = current.BaseType!)
            {
                field = current.GetField(
                    name,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            }

            fields[(type, name)] = field;
        }

        return field;
    }
    /// <summary>
    /// Button label for the primary attack: null for kinds whose stance changes automatically, a
    /// per-kind label otherwise, and a generic label for unlisted kinds.
    /// </summary>
    internal static string? PrimaryHint(string kind) => ControlRules.AutomaticStance(kind) ? null : kind switch
    {
        "EnemyAnimal" => "Charge",
        "EnemyBang" => "Light fuse",
        "EnemyBeamer" => "Laser",
        "EnemyBirthdayBoy" => "Punch",
        "EnemyBombThrower" => "Throw head",
        "EnemyBowtie" => "Yell",
        "EnemyCeilingEye" => "Acquire gaze",
        "EnemyDuck" or "EnemyElsa" => "Transform",
        "EnemyFloater" => "Telekinesis",
        "EnemyGnome" => "Group attack",
        "EnemyHeadController" => "Bite",
        "EnemyHeadGrabber" => "Pounce",
        "EnemyHeartHugger" => "Lure / chomp",
        "EnemyHidden" => "Grab",
        "EnemyHunter" => "Shoot",
        "EnemyOogly" => "Dive",
        "EnemyRobe" => "Strike",
        "EnemyRunner" => "Knife rush",
        "EnemyShadow" => "Slap",
        "EnemySlowMouth" => "Attach / spew",
        "EnemySlowWalker" => "Hammer",
        "EnemySnatcher" => "Grab / kick",
        "EnemySpinny" => "Roulette",
        "EnemyThinMan" => "Tentacles",
        "EnemyTick" => "Bite",
        "EnemyTricycle" => "Charge",
        "EnemyTumbler" => "Rolling attack",
        "EnemyUpscream" => "Scream",
        "EnemyValuableThrower" => "Throw",
        _ => "Native attack"
    };
    /// <summary>
    /// Arm order matters: the birthday creature is matched before the automatic-stance guard, so it
    /// keeps its balloon label even if it attacks automatically, while every other automatic kind
    /// gets null. Unlisted kinds also get null.
    /// </summary>
    internal static string? SecondaryHint(string kind) => kind switch
    {
        "EnemyBirthdayBoy" => "Balloons",
        _ when ControlRules.AutomaticStance(kind) => null,
        "EnemyBeamer" or "EnemyBombThrower" => "Close strike",
        "EnemyCeilingEye" => "Release gaze",
        "EnemyHeadGrabber" => "Head on / off",
        "EnemyHeartHugger" => "Lure on / off",
        "EnemyHidden" => "Release",
        "EnemySlowMouth" => "Detach",
        "EnemySnatcher" => "Defensive strike",
        "EnemyTricycle" => "Ring bell",
        _ => null
    };
    /// <summary>
    /// Each gas entry is read by field name; the player counts only if the entry refers to that
    /// avatar and is marked caught.
    /// </summary>
    static bool GasContains(IList players, PlayerAvatar player)
    {
        foreach (var item in players)
            if (Read<PlayerAvatar>(item, "playerAvatar") == player && Read<bool>(item, "isCaught"))
                return true;
        return false;
    }

    /// <summary>
    /// First-stage species dispatch for creatures that are not the hunter. A wrong button breaks
    /// out of the switch to the closing message, early state refusals return false with the default
    /// message set first, and any kind not handled here goes to SpecialAction.
    /// </summary>
    static bool SpeciesAction(Monster m, byte action, float yaw, float pitch, out string message)
    {
        // Set first so that every bare return false below reports this text.
        message = "Finish the current action before attacking again.";
        // Handled before the automatic-stance check, so balloon placement works even for a
        // creature that otherwise attacks on its own.
        if (m.Kind == "EnemyBirthdayBoy" && action == ControlRules.Secondary)
            return BirthdayBalloons.Place(m, out message);
        if (ControlRules.AutomaticStance(m.Kind))
            return Result(false, "", out message,
                "This creature changes stance and attacks automatically. Steer toward the survivor.");
        switch (m.Kind)
        {
            case "EnemyAnimal":
                if (action != ControlRules.Primary) break;
                // A creature already in GoToPlayer can unleash havoc only within 2 m of the
                // target; from the other allowed states, a faked sighting counts only if it puts
                // the creature into PlayerNotice.
                if (!Is(m, "Idle", "Roam", "Investigate", "GoToPlayer")) return false;
                var animalTarget = Target(m, yaw, pitch, 12f);
                if (!animalTarget) return Result(false, "", out message, "Aim at a visible survivor.");
                if (Is(m, "GoToPlayer"))
                    return Result(Distance(m, animalTarget) < 2f && SetState(m, "WreakHavoc"),
                        "Unleashing havoc.", out message);
                Vision(m, animalTarget);
                return Result(Is(m, "PlayerNotice"), "Preparing a charge.", out message);

            case "EnemyBang":
                if (action != ControlRules.Primary) break;
                // A fuse that is already burning refuses a second lighting.
                if (!Is(m, "Idle", "Roam") || Read<bool>(m.Controller, "fuseActive")) return false;
                var bangTarget = Target(m, yaw, pitch, 20f);
                if (!bangTarget) return Result(false, "", out message, "Aim at a visible survivor to light the fuse.");
                Vision(m, bangTarget);
                // Either fuse state counts as success, depending on how far the creature's own
                // logic advanced during the vision call.
                return Result(Is(m, "FuseDelay", "Fuse"), "Lighting the fuse.", out message);

            case "EnemyBeamer":
                if (!Is(m, "Idle", "Roam", "Investigate", "Seek") || Jumping(m)) return false;
                // The secondary close strike searches 2.5 m, the primary 10 m.
                var beamerTarget = Target(m, yaw, pitch, action == ControlRules.Secondary ? 2.5f : 10f);
                if (!beamerTarget) return Result(false, "", out message, "Aim at a survivor in attack range.");
                // The laser cooldown applies only from 2.5 m or farther; at 1.8 m with 3 seconds
                // of cooldown left the press still goes through, and the creature's own logic
                // decides what attack to start.
                if (action == ControlRules.Primary && Distance(m, beamerTarget) >= 2.5f
                    && Read<float>(m.Controller, "laserCooldown") > 0f) return false;
                Vision(m, beamerTarget);
                // Which start state follows the sighting is chosen by the creature itself; both
                // count as success.
                return Result(Is(m, "MeleeStart", "AttackStart"), "Preparing the attack.", out message);

            case "EnemyBombThrower":
                if (!Is(m, "Idle", "Roam", "Investigate", "GotoPlayer", "BackAwayPlayer") || Jumping(m))
                    return false;
                var bomberTarget = Target(m, yaw, pitch, action == ControlRules.Secondary ? 2.5f : 10f);
                if (!bomberTarget) return Result(false, "", out message, "Aim at a survivor in attack range.");
                // The target is set before either button's path, so the melee strike and the throw
                // both aim at the same survivor.
                Call(m.Controller!, "UpdatePlayerTarget", bomberTarget);
                if (action == ControlRules.Secondary)
                {
                    // A melee needs zero cooldown and the target no farther than 2.5 m from the
                    // body.
                    if (Read<float>(m.Controller, "meleeCooldown") > 0f || Distance(m, bomberTarget) > 2.5f)
                        return false;
                    // The cooldown is written before the state change, so an immediate second
                    // press fails the check above.
                    Write(m.Controller!, "meleeCooldown", 2f);
                    return Result(SetState(m, "Melee"), "Striking.", out message);
                }

                // Success depends entirely on the creature's own AttackSetLogic result.
                return Result(NativeBool(m.Controller!, "AttackSetLogic"), "Throwing a grown head.", out message,
                    "The head must be grown and ready; stand 4–6 metres from the target or hold still.");

            case "EnemyBowtie":
                if (action != ControlRules.Primary) break;
                if (!Is(m, "Idle", "Roam", "Investigate") || Jumping(m)) return false;
                // Range comes from the creature's vision distance rather than a fixed value.
                var bowtieTarget = Target(m, yaw, pitch, m.Vision.VisionDistance);
                if (!bowtieTarget) return Result(false, "", out message, "Aim at a visible survivor.");
                Vision(m, bowtieTarget);
                return Result(Is(m, "PlayerNotice"), "Preparing a yell.", out message);

            case "EnemyCeilingEye":
                // Releasing works only while a gaze is held and the TargetLost state can be set.
                if (action == ControlRules.Secondary)
                {
                    return Result(Is(m, "HasTarget") && SetState(m, "TargetLost"), "Releasing the gaze.",
                        out message);
                }

                // Any button other than secondary takes the gaze path, and only from Idle or
                // TargetLost.
                if (!Is(m, "Idle", "TargetLost")) return false;
                var gazeTarget = Target(m, yaw, pitch, m.Vision.VisionDistance);
                if (!gazeTarget) return Result(false, "", out message, "Aim at a survivor who can see the eye.");
                Vision(m, gazeTarget);
                return Result(Is(m, "HasTarget"), "Holding the gaze.", out message,
                    "That survivor must see the eye and be free of another Peeper.");

            case "EnemyDuck":
                if (action != ControlRules.Primary) break;
                if (!Is(m, "Idle", "Roam", "Investigate", "GoToPlayer", "GoToPlayerUnder", "GoToPlayerOver")
                    || Jumping(m)) return false;
                var duckTarget = Target(m, yaw, pitch, m.Vision.VisionDistance);
                if (!duckTarget) return Result(false, "", out message, "Aim at a visible survivor to transform.");
                // The target is assigned locally and on other clients before the state change, so
                // the attack starts with a known survivor.
                Assign(m, duckTarget, "playerTarget", "UpdatePlayerTargetRPC");
                return Result(SetState(m, "AttackStart"), "Transforming.", out message);

            case "EnemyElsa":
                if (action != ControlRules.Primary) break;
                // Only the small form's state names are accepted, so a creature already
                // transformed is refused.
                if (!Is(m, "IdleSmall", "RoamSmall", "InvestigateSmall", "GoToPlayerSmall", "GoToPlayerUnderSmall")
                    || Jumping(m)) return false;
                if (Read<bool>(m.Controller, "duckBucketActive"))
                    return Result(false, "", out message, "Remove the bucket before transforming.");
                var elsaTarget = Target(m, yaw, pitch, m.Vision.VisionDistance);
                if (!elsaTarget) return Result(false, "", out message, "Aim at a visible survivor to transform.");
                Assign(m, elsaTarget, "playerTarget", "UpdatePlayerTargetRPC");
                return Result(SetState(m, "TryTransformSmall"), "Finding space to transform.", out message);

            case "EnemyFloater":
                if (action != ControlRules.Primary) break;
                if (!Is(m, "Idle", "Roam", "Investigate", "GoToPlayer", "Sneak")) return false;
                var floaterTarget = Target(m, yaw, pitch, 2f);
                if (!floaterTarget)
                    return Result(false, "", out message, "Aim at a visible survivor within two metres.");
                Assign(m, floaterTarget, "targetPlayer", "TargetPlayerRPC");
                return Result(SetState(m, "ChargeAttack"), "Charging the telekinetic attack.", out message);

            case "EnemyGnome":
                if (action != ControlRules.Primary) break;
                // A running attack cooldown refuses the press.
                if (!Is(m, "Idle", "Move", "AttackMove") || Read<float>(m.Controller, "attackCooldown") > 0f)
                    return false;
                var gnomeTarget = Target(m, yaw, pitch, m.Vision.VisionDistance);
                if (!gnomeTarget) return Result(false, "", out message, "Aim at a visible survivor.");
                Vision(m, gnomeTarget);
                return Result(SetState(m, "NoticeDelay"), "Preparing a group attack.", out message);

            case "EnemyRobe":
                if (action != ControlRules.Primary) break;
                if (!Is(m, "Idle", "Roam", "Investigate", "SeekPlayer", "TargetPlayer")) return false;
                var robeTarget = Target(m, yaw, pitch, 2f);
                if (!robeTarget) return Result(false, "", out message, "Move within two metres of the survivor.");
                Assign(m, robeTarget, "targetPlayer", "TargetPlayerRPC");
                return Result(SetState(m, "Attack"), "Striking.", out message);

            case "EnemyRunner":
                if (action != ControlRules.Primary) break;
                if (!Is(m, "Idle", "Roam", "Investigate", "SeekPlayer", "Sneak")) return false;
                var runnerTarget = Target(m, yaw, pitch, m.Vision.VisionDistance);
                if (!runnerTarget) return Result(false, "", out message, "Aim at a visible survivor.");
                Assign(m, runnerTarget, "targetPlayer", "TargetPlayerRPC");
                return Result(SetState(m, "Notice"), "Preparing the knife rush.", out message);

            case "EnemySlowWalker":
                if (action != ControlRules.Primary) break;
                // A creature that jumped within the last second is refused; with no EnemyJump
                // component the fallback of float.MaxValue lets the check pass.
                if (!Is(m, "Idle", "Roam", "Investigate", "GoToPlayer", "Sneak") || Jumping(m)
                    || Read(m.Enemy.GetComponent<EnemyJump>(), "timeSinceJumped", float.MaxValue) <= 1f)
                    return false;
                var walkerTarget = Target(m, yaw, pitch, 8f);
                if (!walkerTarget)
                    return Result(false, "", out message, "Aim at a visible survivor within eight metres.");
                Assign(m, walkerTarget, "targetPlayer", "TargetPlayerRPC");
                return Result(SetState(m, "Attack"), "Winding up the hammer.", out message);

            case "EnemyTumbler":
                if (action != ControlRules.Primary) break;
                if (!Is(m, "Idle", "Roam", "Investigate", "MoveToPlayer") || Jumping(m)) return false;
                var tumblerTarget = Target(m, yaw, pitch, 7f);
                if (!tumblerTarget)
                    return Result(false, "", out message, "Aim at a visible survivor within seven metres.");
                Assign(m, tumblerTarget, "targetPlayer", "TargetPlayerRPC");
                return Result(SetState(m, "Tell"), "Preparing a rolling attack.", out message);

            case "EnemyUpscream":
                if (action != ControlRules.Primary) break;
                if (!Is(m, "Idle", "IdleBreak", "Roam", "Investigate", "GoToPlayer") || Jumping(m)) return false;
                var screamTarget = Target(m, yaw, pitch, 2f);
                if (!screamTarget) return Result(false, "", out message, "Move within two metres of a survivor.");
                Assign(m, screamTarget, "targetPlayer", "TargetPlayerRPC");
                return Result(SetState(m, "Attack"), "Screaming.", out message);

            default:
                // Kinds not listed in this switch continue in SpecialAction with the same inputs.
                return SpecialAction(m, action, yaw, pitch, out message);
        }
        // Reached only through a break, meaning the pressed button is not used by this kind.
        message = "This creature uses the primary attack button.";
        return false;
    }

    /// <summary>
    /// Second-stage dispatch for the remaining kinds. It follows the same pattern as SpeciesAction,
    /// with a default message set first and a break for unused buttons, and returns a fixed refusal
    /// for any kind it does not know.
    /// </summary>
    static bool SpecialAction(Monster m, byte action, float yaw, float pitch, out string message)
    {
        message = "Finish the current action before attacking again.";
        switch (m.Kind)
        {
            case "EnemyBirthdayBoy":
                // Both buttons share this state gate; the primary then sets the target and forces
                // the angry approach state.
                if (!Is(m, "Idle", "Investigate", "LookAround", "SeekPlayer", "CreepyStare",
                    "GoToPlayerAngry", "GoToBalloonPlacement"))
                    return false;

                if (action == ControlRules.Secondary)
                {
                    return Result(SetState(m, "PlaceBalloon"), "Placing balloons.", out message);
                }
                var boyTarget = Target(m, yaw, pitch, m.Vision.VisionDistance);
                if (!boyTarget)
                    return Result(false, "", out message, "Aim at a visible survivor.");
                Call(m.Controller!, "UpdatePlayerTarget", boyTarget);
                return Result(SetState(m, "GoToPlayerAngry"), "Preparing the birthday attack.", out message);

            case "EnemyHeadController":
                if (action == ControlRules.Primary)
                {
                    // The bite is refused when the animator is blending between states or already
                    // playing the bite.
                    if (!Is(m, "Chase", "ChaseSlow", "LookUnder", "Roaming", "Idle", "Investigate", "Sneak"))
                        return false;
                    var headManTarget = Target(m, yaw, pitch, 2.5f);
                    if (!headManTarget) return Result(false, "", out message, "Move within biting range of a survivor.");
                    // The animator is taken from the animation system's own component, or from its
                    // Animator field if the component is absent.
                    var animation = ((EnemyHeadController)m.Controller!).AnimationSystem;
                    var animator = animation.GetComponent<Animator>();
                    if (!animator) animator = Read<Animator>(animation, "Animator");
                    if (animator && (animator.IsInTransition(0)
                                     || animator.GetCurrentAnimatorStateInfo(0).IsName("Chase Bite"))) return false;
                    Vision(m, headManTarget);
                    // If the faked sighting only started the notice, the attack is handed to
                    // AttackFollowUp with the Chase state and reported as started.
                    if (Is(m, "ChaseBegin"))
                    {
                        AttackFollowUp.Schedule(m, "Chase");
                        return Result(true, "Preparing a bite.", out message);
                    }

                    if (!Is(m, "Chase", "ChaseSlow", "LookUnder"))
                        return Result(false, "", out message, "The Headman must finish its notice before biting.");
                    // While reaching under cover, the bite waits until that look-under state
                    // reports WaitDone; a missing component reads as false and refuses.
                    if (Is(m, "LookUnder") && !Read<bool>(m.Enemy.GetComponent<EnemyStateLookUnder>(), "WaitDone"))
                        return Result(false, "", out message, "Finish reaching under cover before biting.");
                    // The bite is triggered through the animation system rather than by a state
                    // change.
                    Call(animation, "ChaseBiteTrigger");
                    return Result(true, "Biting.", out message);
                }

                break;

            case "EnemyHeadGrabber":
                if (action == ControlRules.Secondary)
                {
                    // If a head is already targeted and the creature is in a carrying or approach
                    // state, the secondary button releases it instead of collecting another.
                    if (Read<bool>(m.Controller, "headTargetActive")
                        && Is(m, "Idle", "Roam", "RoamFast", "GotoPlayer", "GotoHead"))
                        return Result(SetState(m, "ReleaseHead"), "Releasing the head.", out message);
                    if (!Is(m, "Idle", "IdleBreaker", "Roam", "RoamFast", "Investigate", "InvestigateFast", "GotoPlayer")
                        || Read<float>(m.Controller, "headTargetCooldown") > 0f)
                        return false;
                    // Searches 10 m for a survivor head; any result that is not a PlayerDeathHead
                    // is treated as none available.
                    if (Call(m.Controller!, "GetClosestDeathHead", 10f) is not PlayerDeathHead head)
                        return Result(false, "", out message, "No available survivor head nearby.");
                    Call(m.Controller!, "UpdateHeadTarget", head);
                    return Result(SetState(m, "GotoHead"), "Collecting the survivor head.", out message);
                }

                if (!Is(m, "Idle", "IdleBreaker", "Roam", "RoamFast", "Investigate", "InvestigateFast", "GotoPlayer")
                    || Jumping(m)) return false;
                var pounceTarget = Target(m, yaw, pitch, 2f);
                if (!pounceTarget) return Result(false, "", out message, "Move within two metres of a survivor.");
                Call(m.Controller!, "UpdatePlayerTarget", pounceTarget);
                // Success is the creature's own AttackSet result for the target's current
                // position.
                return Result(NativeBool(m.Controller, "AttackSet", pounceTarget.transform.position),
                    "Pouncing.", out message);

            case "EnemyHeartHugger":
                // While the lure is active, the secondary button ends it; from other states it
                // falls through to the staged primary path.
                if (action == ControlRules.Secondary && Is(m, "Lure")) {
                    return Result(SetState(m, "LureStop"), "Ending the lure.", out message); }
                if (!Is(m, "Idle", "Aggro", "Lure")) return false;
                var huggerTarget = Target(m, yaw, pitch, m.Vision.VisionDistance);
                if (!huggerTarget) return Result(false, "", out message, "Aim at a visible survivor.");
                // From Idle a faked sighting must reach AggroStart, and the follow-up to Aggro is
                // scheduled only when it does.
                if (Is(m, "Idle"))
                {
                    Vision(m, huggerTarget);
                    if (Is(m, "AggroStart")) AttackFollowUp.Schedule(m, "Aggro");
                    return Result(Is(m, "AggroStart"), "Preparing the lure.", out message);
                }
                // Past Idle the aimed survivor must be the one already targeted, so the stages
                // cannot switch victims.
                if (Read<PlayerAvatar>(m.Controller, "currentTarget") != huggerTarget)
                    return Result(false, "", out message, "Aim at the survivor already being lured.");
                if (Is(m, "Aggro")) return Result(SetState(m, "LureStart"), "Releasing the lure gas.", out message);
                var inLure = Read<IList>(m.Controller, "playersInGas");
                var headCenter = ((EnemyHeartHugger)m.Controller!).headCenterTransform;
                // The chomp point lies 1.5 m ahead of the head centre, flattened to horizontal. A
                // head at (0, 2, 0) facing (0, -0.6, 0.8) gives direction (0, 0, 1) and mouth
                // point (0, 2, 1.5); the survivor must be within 0.5 m of it, caught in the gas,
                // and the button must be primary.
                var mouth = headCenter.position
                            + Vector3.ProjectOnPlane(headCenter.forward, Vector3.up).normalized * 1.5f;
                return Result(action == ControlRules.Primary && inLure is not null
                                                             && GasContains(inLure, huggerTarget)
                                                             && Vector3.Distance(huggerTarget.transform.position,
                                                                 mouth) < .5f
                              && SetState(m, "ChompGasp"),
                    "Preparing a chomp.", out message, "Lure the survivor into the gas before chomping.");

            case "EnemyHidden":
                if (action == ControlRules.Secondary)
                {
                    // Releasing works only while a survivor is being carried.
                    return Result(Is(m, "PlayerMove") && SetState(m, "PlayerRelease"), "Releasing the survivor.",
                        out message);
                }

                if (!Is(m, "Idle", "Roam", "Investigate", "PlayerGoTo")) return false;
                // The grab reaches only 1.5 m.
                var catchTarget = Target(m, yaw, pitch, 1.5f);
                if (!catchTarget) return Result(false, "", out message, "Move within grabbing range of a survivor.");
                Assign(m, catchTarget, "playerTarget", "UpdatePlayerTargetRPC");
                return Result(SetState(m, "PlayerPickup"), "Picking up the survivor.", out message);

            case "EnemyOogly":
                if (action != ControlRules.Primary) break;
                // Diving starts only from ceiling roaming with no cooldown running and no
                // departure under way.
                if (!Is(m, "CeilingRoam") || Read<float>(m.Controller, "attackCooldownTimer") > 0f
                    || Read<bool>(m.Controller, "doLeave"))
                    return false;
                var diveTarget = Target(m, yaw, pitch, 20f);
                if (!diveTarget) return Result(false, "", out message, "Aim at a visible survivor while hidden from view.");
                var screen = m.Enemy.GetComponent<EnemyOnScreen>();
                // If any survivor currently sees the creature on screen, the dive is refused.
                if (screen && Read<bool>(screen, "OnScreenAny"))
                    return Result(false, "", out message, "Oogly cannot dive while being watched.");
                Call(m.Controller!, "SetTarget", diveTarget);
                return Result(SetState(m, "PlayerSpotted"), "Preparing the dive.", out message);
            case "EnemyShadow":
                if (action != ControlRules.Primary) break;
                if (!Is(m, "Follow", "ChooseTarget")) return false;
                var shadowTarget = Target(m, yaw, pitch, 5f);
                if (!shadowTarget) return Result(false, "", out message, "Aim at a nearby visible survivor.");
                // The target is changed only when it differs from the one already set, so repeated
                // presses do not reset the creature's tracking.
                if (Read<PlayerAvatar>(m.Controller, "playerTarget") != shadowTarget)
                    Call(m.Controller!, "UpdatePlayerTarget", shadowTarget);
                // From ChooseTarget the first press only starts following; slapping needs a later
                // press while in Follow.
                if (Is(m, "ChooseTarget"))
                    return Result(SetState(m, "Follow"), "Reaching toward the survivor.", out message);
                // Because && binds tighter than ||, the post-stun wait applies only to the
                // low-hands slap; hands in the normal slap position slap regardless of that timer.
                return Result((NativeBool(m.Controller, "HandsInPositionToSlap")
                               || NativeBool(m.Controller, "HandsInDownPositionToSlap")
                               && Read<float>(m.Controller, "postStunTimer") <= 0f)
                              && SetState(m, "Slap"),
                    "Slapping.", out message, "Bring the hands into reach of the survivor.");
            case "EnemySlowMouth":
                if (action == ControlRules.Secondary)
                {
                    // Detaching is allowed from either attached state.
                    return Result(Is(m, "Attached", "Puke") && SetState(m, "Detach"), "Detaching.", out message);
                }

                if (Is(m, "Attached"))
                {
                    // While attached, a fresh state or an unexpired state timer means the previous
                    // spew is still running.
                    if (Read<bool>(m.Controller, "stateImpulse") || Read<float>(m.Controller, "stateTimer") > 0f)
                        return Result(false, "", out message, "Spewing is recovering.");
                    return Result(SetState(m, "Puke"), "Spewing.", out message);
                }

                if (!Is(m, "Idle", "Roam", "Investigate", "GoToPlayer", "GoToPlayerUnder", "GoToPlayerOver")
                    || Read<float>(m.Controller, "possessCooldown") > 0f)
                    return false;
                // The range check measures from the creature's mouth centre to the survivor's face
                // eye, not from its body, and replaces Target's default distance test.
                var mouthCenter = Read<Transform>(m.Controller, "centerTransform");
                var attachTarget = Target(m, yaw, pitch, 1.8f,
                    player =>
                    {
                        var eye = SemiFunc.PlayerGetFaceEyeTransform(player);
                        return mouthCenter && eye
                                           && Vector3.Distance(mouthCenter.position, eye.position) < 1.8f;
                    });
                if (!attachTarget) return Result(false, "", out message, "Move within attachment range of a survivor.");
                Call(m.Controller!, "UpdatePlayerTarget", attachTarget);
                // Attaching is refused when IsPossessed reports true, which the failure text
                // treats as another Spewer being attached.
                return Result(
                    !NativeBool(m.Controller, "IsPossessed") && SetState(m, "Attack"), "Attaching to the survivor.",
                    out message, "This survivor already has a Spewer attached.");

            case "EnemySnatcher":
                // Read as: refuse if the state is not in the main list and is not LookUnder with
                // the secondary button, or if the attack pause timer is running; LookUnder
                // therefore allows only the defensive strike.
                if (!Is(m, "Idle", "Roam", "Investigate", "Search", "Chase", "Frustrated")
                    && (action != ControlRules.Secondary || !Is(m, "LookUnder"))
                    || Read<float>(m.Controller, "attackPauseTimer") > 0f)
                    return false;
                if (NativeBool(m.Controller, "MountingRiderClaimed"))
                    return Result(false, "", out message, "Finish the native rider interaction first.");
                // The range comes from the defensive or tongue range field, depending on the
                // button, with 5 m when the field is missing; the creature's own range test is
                // then used as Target's range check.
                var snatchRange = Read(m.Controller,
                    action == ControlRules.Secondary ? "defensiveAttackRange" : "tongueAttackRange", 5f);
                var snatchTarget = Target(m, yaw, pitch, snatchRange,
                    p => NativeBool(m.Controller, "TongueAttackWithinRange",
                        Call(m.Controller!, "PlayerPosition", p)!, snatchRange));
                if (!snatchTarget) return Result(false, "", out message, "Aim at a survivor within tongue range.");
                if (NativeBool(m.Controller, "CeilingTargetRetained")
                    && Read<PlayerAvatar>(m.Controller, "playerTarget") != snatchTarget)
                    return Result(false, "", out message, "Finish the current ceiling target interaction first.");
                // The target is committed before either attack, so both the defensive strike and
                // the tongue check use it.
                Call(m.Controller!, "SetPlayerTarget", snatchTarget);
                if (action == ControlRules.Secondary)
                    return Result(NativeBool(m.Controller, "TryStartDefensiveAttack", snatchTarget),
                        "Preparing a defensive strike.", out message);
                // The primary path rechecks the committed target against the tongue range, even
                // when the defensive range was larger.
                if (!NativeBool(m.Controller, "TongueAttackWithinRange",
                        Call(m.Controller, "PlayerTargetPosition")!,
                        Read(m.Controller, "tongueAttackRange", 5f))) return false;
                // The success text depends on the state after TongueAttackCheck, since that check
                // may start a back kick instead of the tongue.
                return Result(NativeBool(m.Controller, "TongueAttackCheck"),
                    Is(m, "BackKickApproach", "BackKickCharge") ? "Preparing a kick." : "Preparing the tongue attack.",
                    out message);
            case "EnemySpinny":
                if (action != ControlRules.Primary) break;
                if (!Is(m, "Idle", "Roam", "Investigate", "GoToPlayer")) return false;
                var spinTarget = Target(m, yaw, pitch, 3f);
                if (!spinTarget) return Result(false, "", out message, "Move within roulette range of a survivor.");
                // Outside GoToPlayer a faked sighting must reach PlayerNotice, and only then is a
                // follow-up to GoToPlayer scheduled.
                if (!Is(m, "GoToPlayer"))
                {
                    Vision(m, spinTarget);
                    if (Is(m, "PlayerNotice")) AttackFollowUp.Schedule(m, "GoToPlayer");
                    return Result(Is(m, "PlayerNotice"), "Preparing the roulette.", out message);
                }

                Assign(m, spinTarget, "playerTarget", "UpdatePlayerTargetRPC");
                Vision(m, spinTarget);
                // In GoToPlayer the roulette needs the target within 1.5 m and in sight, by the
                // creature's own checks.
                if (!NativeBool(m.Controller, "CloseToPlayerTarget", 1.5f)
                    || !NativeBool(m.Controller, "PlayerTargetInSight"))
                    return Result(false, "", out message, "Move within one and a half metres of the survivor.");
                // A random rotation is generated and synced before the roulette state starts.
                Call(m.Controller!, "GetAndSyncRandomRotation");
                return Result(SetState(m, "WaitForRoulette"), "Preparing the roulette.", out message);

            case "EnemyThinMan":
                if (action != ControlRules.Primary) break;
                // Only Stand and OnScreen take part: the first press starts charging while
                // watched, and a later press attacks once the tentacles are charged.
                if (!Is(m, "Stand", "OnScreen")) return false;
                if (Read<bool>(m.Controller, "teleporting"))
                    return Result(false, "", out message, "Finish relocating before attacking.");
                var observed = Target(m, yaw, pitch, m.Vision.VisionDistance);
                if (!observed) return Result(false, "", out message, "Aim at a survivor watching the creature.");
                var observation = m.Enemy.GetComponent<EnemyOnScreen>();
                // The creature's on-screen tracker must report that the aimed survivor is watching
                // it; without the tracker the press is refused.
                if (!observation || !NativeBool(observation, "GetOnScreen", observed))
                    return Result(false, "", out message,
                        "A survivor must keep watching for the tentacles to charge.");
                if (Is(m, "Stand"))
                {
                    Call(m.Controller!, "SetTarget", observed);
                    return Result(SetState(m, "OnScreen"), "Charging tentacles while watched.", out message);
                }

                // Charging is complete only when tentacleLerp reaches 1.
                if (Read<float>(m.Controller, "tentacleLerp") < 1f)
                    return Result(false, "", out message, "The tentacles are still charging.");
                Call(m.Controller!, "SetTarget", observed);
                return Result(SetState(m, "Notice"), "Preparing the tentacle attack.", out message);

            case "EnemyTick":
                if (action != ControlRules.Primary) break;
                if (!Is(m, "Idle", "Roam", "Investigate", "GoToPlayer") || Jumping(m)) return false;
                var tickTarget = Target(m, yaw, pitch, 2f);
                // The tick bites only a survivor within 2 m whose grab beam is active; with no
                // target, the grab lookup is skipped and the press is refused.
                var grabbing = tickTarget
                    ? Read<PhysGrabber>(tickTarget, "physGrabber") : null;
                if (!grabbing || !Read<bool>(grabbing, "physGrabBeamActive"))
                    return Result(false, "", out message, "Bite a nearby survivor using their grab beam.");
                Vision(m, tickTarget);
                return Result(Is(m, "Notice"), "Preparing to leap at the grab beam.", out message,
                    "The action is recovering or its target is out of reach.");

            case "EnemyTricycle":
                // Both buttons share this state gate and the attack cooldown.
                if (!Is(m, "Roam", "RoamAggro", "Idle", "IdleBreaker")
                    || Read<float>(m.Controller, "attackCooldown") > 0f) return false;
                if (action == ControlRules.Secondary)
                {
                    return Result(SetState(m, "BellRing"), "Ringing the bell.", out message);
                }

                var cartTarget = Target(m, yaw, pitch, 10f);
                if (!cartTarget) return Result(false, "", out message, "Aim at a visible survivor within ten metres.");
                // The chosen survivor is written into the creature's blocking field before the
                // pre-attack state, so the charge is directed at them.
                Write(m.Controller, "isBlockedByPlayerAvatar", cartTarget);
                return Result(SetState(m, "StateBeforeAttack"), "Preparing the charge.", out message);

            case "EnemyValuableThrower":
                if (action != ControlRules.Primary) break;
                // Throwing needs the TargetPlayer state and a held valuable; the throw itself is
                // carried out by PlayerControlPatches.ThrowHeld.
                if (!Is(m, "TargetPlayer") || !Read<PhysGrabObject>(m.Controller, "valuableTarget")) return Result(false, "", out message, "Pick up an object before throwing.");
                return Result(PlayerControlPatches.ThrowHeld(m), "Throwing the held object.", out message);

            default:
                message = "This creature has no compatible native attack entry point.";
                return false;
        }
        // Reached only through a break, meaning the pressed button is not used by this kind.
        message = "This creature uses the primary attack button.";
        return false;
    }
}

/*
 * Adds a monster or survivor team picker to the lobby page this component is attached to. Start
 * clones the customize button into a new full-size container, rewires its click to
 * Session.ToggleRole and adds a capacity label above the invite button. Each frame, LateUpdate
 * refreshes the button text, disabled flag and position, the capacity text and a team badge beside
 * every listed player. Badges are cached per player row and dropped once their row is destroyed,
 * and OnDestroy removes the objects this component created.
 */
using System.Collections.Generic;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoPvp;

internal sealed class LobbyTeams : MonoBehaviour
{
    /// <summary>
    /// Ink used for monster badges and the capacity label.
    /// </summary>
    private static readonly Color MonsterInk = new Color(1f, 0.79f, 0.22f);
    private MenuPageLobby page;
    private MenuButton choose;
    private TextMeshProUGUI choiceText;
    private TextMeshProUGUI capacity;
    private GameObject ownedRoot;
    private readonly Dictionary<MenuPlayerListed, TextMeshProUGUI> badges = new Dictionary<MenuPlayerListed, TextMeshProUGUI>();
    private string previousChoice;

    private void Start()
    {
        page = GetComponent<MenuPageLobby>();
        // Without a customize button nothing is built, and LateUpdate then returns early because
        // choose stays null.
        if (!page || !page.customizeButton) return;

        var owned = new GameObject("Monster team choice", typeof(RectTransform));
        ownedRoot = owned;
        // The container stays inactive while it is being built and is switched on at the end of
        // Start.
        owned.SetActive(false);
        owned.transform.SetParent(page.customizeButton.transform.parent, false);
        var ownedRect = owned.GetComponent<RectTransform>();
        ownedRect.anchorMin = Vector2.zero;
        ownedRect.anchorMax = Vector2.one;
        ownedRect.offsetMin = ownedRect.offsetMax = Vector2.zero;

        var go = Instantiate(page.customizeButton.gameObject, owned.transform, false);
        go.name = "Monster PvP team button";
        choose = go.GetComponent<MenuButton>();
        choose.buttonTextString = "TEAM: SURVIVOR";
        // Hold behaviour copied from the customize button is turned off, so a single click toggles
        // the team.
        choose.holdLogic = false;
        choose.hasHold = false;
        choiceText = go.GetComponentInChildren<TextMeshProUGUI>(true);
        choiceText.text = choose.buttonTextString;
        go.GetComponent<RectTransform>().anchoredPosition =
            page.customizeButton.GetComponent<RectTransform>().anchoredPosition + new Vector2(0f, 42f);
        var button = go.GetComponent<Button>();
        // A fresh click event drops the listeners copied from the customize button, so only the
        // team toggle runs.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => Session.Current?.ToggleRole());

        // The label copies its font from the button text. It is parented under the invite button,
        // not the container.
        capacity = Label(page.inviteButton.transform, "Monster slots", choiceText, 14);
        var rect = capacity.rectTransform;
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(0f, 42f);
        rect.sizeDelta = new Vector2(130f, 24f);
        capacity.alignment = TextAlignmentOptions.Center;
        capacity.color = MonsterInk;
        owned.SetActive(true);
    }

    private void LateUpdate()
    {
        var session = Session.Current;
        if (!session || !page || !choose) return;
        var monster = session.HasRole(Session.LocalActor);
        var text = monster ? "TEAM: MONSTER" : "TEAM: SURVIVOR";
        // Text is rewritten and resized only when the team changes or something else has
        // overwritten the label.
        if (text != previousChoice || choiceText.text != text)
        {
            previousChoice = text;
            choiceText.text = text;
            choose.buttonTextString = text;
            choose.ResizeToText();
        }
        // Disabled while team choice is closed. It is also disabled for a survivor when every
        // monster slot is taken, while a current monster can always switch back.
        var disabled = !session.CanChooseTeam || (!monster && session.Teams.Count >= session.MonsterCapacity);
        var hostCorners = new Vector3[4];
        var buttonCorners = new Vector3[4];
        page.customizeButton.GetComponent<RectTransform>().GetWorldCorners(hostCorners);
        choose.GetComponent<RectTransform>().GetWorldCorners(buttonCorners);
        // Each frame the clone is shifted so that its lower-left corner sits 42 local units above
        // the customize button's lower-left corner, following that button if the layout moves it.
        choose.transform.position += hostCorners[0] +
            page.customizeButton.transform.TransformVector(new Vector3(0f, 42f, 0f)) - buttonCorners[0];
        NativeActions.Write(choose, "disabled", disabled);
        // A capacity of 0 shows the player-count notice instead of a slot count.
        capacity.text = session.MonsterCapacity != 0
            ? "MONSTERS " + session.Teams.Count + "/" + session.MonsterCapacity
            : "PVP: 2+ PLAYERS";
        foreach (var row in page.GetComponentsInChildren<MenuPlayerListed>(true))
        {
            if (!row.playerName) continue;
            // Rows without a readable Photon player get no badge.
            var player = NativeActions.Read<Player>(row, "playerPhoton", null);
            if (player == null) continue;
            // A badge that is missing or has been destroyed is created again.
            if (!badges.TryGetValue(row, out var badge) || !badge)
            {
                badge = Label(row.playerName.transform, "PvP team", row.playerName, 12);
                badge.rectTransform.anchorMax = badge.rectTransform.anchorMin = new Vector2(1f, 0.5f);
                badge.rectTransform.pivot = new Vector2(0f, 0.5f);
                badge.rectTransform.anchoredPosition = new Vector2(80f, 0f);
                badge.rectTransform.sizeDelta = new Vector2(90f, 22f);
                badge.alignment = TextAlignmentOptions.Left;
                badges[row] = badge;
            }
            var monsterRow = session.HasRole(player.ActorNumber);
            badge.text = monsterRow ? "MONSTER" : "SURVIVOR";
            badge.color = monsterRow ? MonsterInk : new Color(0.78f, 0.8f, 0.75f);
        }
        // Destroyed rows are collected first because the dictionary cannot change while it is
        // being enumerated.
        var stale = new List<MenuPlayerListed>();
        foreach (var badge in badges) if (!badge.Key) stale.Add(badge.Key);
        foreach (var row in stale) badges.Remove(row);
    }

    private static TextMeshProUGUI Label(Transform parent, string name, TextMeshProUGUI style, int size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = style.font;
        text.fontSharedMaterial = style.fontSharedMaterial;
        text.fontSize = size;
        // Styling is fixed here. Callers set position, size, alignment and colour afterwards.
        text.fontStyle = FontStyles.Italic;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.outlineColor = Color.black;
        text.outlineWidth = 0.17f;
        text.raycastTarget = false;
        return text;
    }

    private void OnDestroy()
    {
        // The capacity label sits outside ownedRoot, so it has to be destroyed on its own. Badges
        // are children of the player rows.
        if (capacity) Destroy(capacity.gameObject);
        if (ownedRoot) Destroy(ownedRoot);
    }
}

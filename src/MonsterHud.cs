using TMPro;
using UnityEngine;

namespace RepoPvp;

/// <summary>
/// The one screen-space text of the plug-in. Notices reach every player in any scene; a pilot in
/// play also sees the creature's name and its hints with their keys.
/// </summary>
internal sealed class MonsterHud : System.IDisposable
{
    private readonly Session session;
    private GameObject root;
    private TextMeshProUGUI text;

    internal MonsterHud(Session session)
    {
        this.session = session;
    }

    internal Canvas Canvas { get; private set; }

    internal void Tick()
    {
        // Made on the first tick and kept across scenes, like the Session that owns it.
        if (!root)
        {
            root = new GameObject("Monster HUD");
            Object.DontDestroyOnLoad(root);
            Canvas = root.AddComponent<Canvas>();
            var label = new GameObject("Monster HUD text", typeof(RectTransform));
            label.transform.SetParent(root.transform, false);
            text = label.AddComponent<TextMeshProUGUI>();
            text.fontSize = 22;
            text.alignment = TextAlignmentOptions.Left;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;
        }

        var lines = new System.Collections.Generic.List<string>();
        var monster = session.IsLocalMonster && Session.Playing ? session.Possessed : null;
        if (monster != null)
        {
            lines.Add(monster.Name);
            var primary = NativeActions.PrimaryHint(monster.Kind);
            if (primary != null) lines.Add(session.Owner.PrimaryKey.Value + "  " + primary);
            var secondary = NativeActions.SecondaryHint(monster.Kind);
            // The Birthday Boy's balloon hint carries the balloon status beside it.
            if (secondary != null)
                lines.Add(session.Owner.SecondaryKey.Value + "  " + secondary +
                    (monster.Controller is EnemyBirthdayBoy ? "  " + session.BalloonLabel() : ""));
        }
        if (Time.unscaledTime < session.NoticeUntil) lines.Add(session.Notice);
        text.text = string.Join("\n", lines);
        // Enabled only while there is something to show.
        Canvas.enabled = lines.Count > 0;
    }

    public void Dispose()
    {
        if (root) Object.Destroy(root);
        root = null;
        Canvas = null;
    }
}

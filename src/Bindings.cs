/*
 * Checks BepInEx keyboard shortcuts through the Unity Input System devices. Pressed needs the main
 * key to go down this frame while each modifier is held. Control maps a legacy KeyCode to the
 * matching Mouse or Keyboard button control, translating the names that differ between the two
 * enums, and returns null when the device or key cannot be found.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoPvp;

internal static class Bindings
{
    internal static bool Pressed(KeyboardShortcut shortcut)
    {
        var main = Control(shortcut.MainKey);
        // An unmappable main key makes the shortcut never fire, instead of throwing.
        if (main == null || !main.wasPressedThisFrame) return false;
        // Modifiers only need to be held at the moment the main key goes down, and an unmappable
        // modifier makes the whole shortcut fail.
        foreach (var modifier in shortcut.Modifiers)
        {
            var control = Control(modifier);
            if (control == null || !control.isPressed) return false;
        }
        return true;
    }

    private static UnityEngine.InputSystem.Controls.ButtonControl Control(KeyCode code)
    {
        var mouse = UnityEngine.InputSystem.Mouse.current;
        switch (code)
        {
            case KeyCode.Mouse0: return mouse?.leftButton;
            case KeyCode.Mouse1: return mouse?.rightButton;
            case KeyCode.Mouse2: return mouse?.middleButton;
            case KeyCode.Mouse3: return mouse?.backButton;
            case KeyCode.Mouse4: return mouse?.forwardButton;
        }

        // Values that do not denote a real control resolve to null.
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        if (keyboard == null || code == KeyCode.None) return null;
        var name = code.ToString();
        // Prefix renames: Alpha1 becomes Digit1, and Keypad5 becomes Numpad5.
        if (name.StartsWith("Alpha", StringComparison.Ordinal)) name = "Digit" + name.Substring(5);
        else if (name.StartsWith("Keypad", StringComparison.Ordinal)) name = "Numpad" + name.Substring(6);
        // These keys have names that differ between the enums beyond a prefix. Both the Command
        // and Windows keys map to Meta.
        switch (code)
        {
            case KeyCode.Return: name = "Enter"; break;
            case KeyCode.LeftControl: name = "LeftCtrl"; break;
            case KeyCode.RightControl: name = "RightCtrl"; break;
            case KeyCode.LeftCommand:
            case KeyCode.LeftWindows: name = "LeftMeta"; break;
            case KeyCode.RightCommand:
            case KeyCode.RightWindows: name = "RightMeta"; break;
            case KeyCode.Numlock: name = "NumLock"; break;
            case KeyCode.CapsLock: name = "CapsLock"; break;
        }
        // The name is parsed ignoring case. A failed parse or Key.None gives null.
        return Enum.TryParse(name, true, out UnityEngine.InputSystem.Key key) && key != UnityEngine.InputSystem.Key.None
            ? keyboard[key]
            : null;
    }
}

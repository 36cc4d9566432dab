// Stand-in for the settings-page library the mod registers its controls with: it keeps each
// control with its page, label, entry and range, as a settings page would list them.
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ModSettings
{
    public sealed record Control(string page, string label, string kind, MelonPreferences_Entry entry,
        float minimum = 0f, float maximum = 0f);

    public static class Settings
    {
        public static readonly List<Control> controls = new();

        public static void toggle(string page, string label, MelonPreferences_Entry<bool> entry) =>
            controls.Add(new Control(page, label, "toggle", entry));

        public static void slider(string page, string label, MelonPreferences_Entry<float> entry,
            float minimum, float maximum, bool whole_numbers) =>
            controls.Add(new Control(page, label, whole_numbers ? "slider of whole numbers" : "slider", entry,
                minimum, maximum));

        public static void slider(string page, string label, MelonPreferences_Entry<int> entry, int minimum,
            int maximum) =>
            controls.Add(new Control(page, label, "slider of whole numbers", entry, minimum, maximum));

        public static void keybind(string page, string label, MelonPreferences_Entry<KeyCode> entry) =>
            controls.Add(new Control(page, label, "keybind", entry));

        public static void dropdown<T>(string page, string label, MelonPreferences_Entry<T> entry)
            where T : struct, Enum =>
            controls.Add(new Control(page, label, "dropdown of " + string.Join(", ", Enum.GetNames<T>()), entry));
    }
}

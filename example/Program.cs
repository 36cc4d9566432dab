// Starts the mod as MelonLoader and the game would, runs three seconds of frames in the "Main"
// scene with the zoom-in key down once, and prints what a player would see.
using System;
using System.IO;
using System.Reflection;
using MelonLoader;
using ModSettings;
using UnityEngine;
using UnityEngine.UI;

var mod = Loader.load(Assembly.Load("ClearMinimap"));
_ = new World();
mod.OnSceneWasInitialized(1, "Main");
for (var frame = 0; frame < 30; frame++)
    Loader.frame(mod, 0.1f, frame == 10 ? [KeyCode.KeypadPlus] : []);

Console.WriteLine($"{mod.Info.Name} {mod.Info.Version}\n\nSettings page:");
foreach (var control in Settings.controls)
    Console.WriteLine($"  {control.page} / {control.label}: {control.kind}" +
        (control.maximum > 0 ? $" {control.minimum}-{control.maximum}" : "") + $" = {control.entry.BoxedValue}");

Console.WriteLine("\nOverlay canvas (screen units, y downward):");
foreach (var graphic in World.shown()) {
    var box = graphic.rectTransform;
    var what = graphic is Text text ? $"label \"{text.text}\"" : $"image {((RawImage)graphic).texture.name}";
    var tint = graphic.color;
    Console.WriteLine($"  {what,-30} at ({box.anchoredPosition.x:0.0}, {-box.anchoredPosition.y:0.0})" +
        $" size {box.sizeDelta.x:0.#}x{box.sizeDelta.y:0.#} colour ({tint.r:0.##}, {tint.g:0.##}, {tint.b:0.##}, {tint.a:0.##})" +
        $" angle {-box.localRotation.eulerAngles.z:0.#}");
}
Console.WriteLine("\nUserData/MelonPreferences.cfg:\n" + File.ReadAllText("UserData/MelonPreferences.cfg"));

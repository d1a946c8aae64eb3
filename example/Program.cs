/*
 * Example host: plays the part of the game with BepInEx. It adds the plug-in to a GameObject,
 * builds the game's texts (a UI source and a game-data asset), prints the screen on each
 * LocalizeAll and runs frames while it reads typed lines: a KeyCode name (F9) presses that key in
 * the next frame, a language name switches the game's language, and the end of input quits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using FrosthavenCZ;
using I2.Loc;
using UnityEngine;

string[] languages = { "English", "German", "French" };
string[] codes = { "en", "de", "fr" };

// BepInEx loads the plug-in before the game has loaded its texts, so the start-up retry waits.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
for (int i = 0; i < 3; i++)
    Application.RunFrame(0.5f);

var ui = new LanguageSourceData(languages);
ui.mTerms.Add(new TermData { Term = "Menu/Start", Languages = new[] { "Start game", "Spiel starten", "Commencer" } });
ui.mTerms.Add(new TermData { Term = "Menu/Options", Languages = new[] { "Options", "Optionen", "Options" } });
ui.mTerms.Add(new TermData { Term = "Menu/Quit", Languages = new[] { "Quit", "Beenden", "Quitter" } });
ui.mTerms.Add(new TermData { Term = "Menu/Credits", Languages = new[] { "Credits", "Mitwirkende", "Crédits" } });
ui.mTerms.Add(new TermData { Term = "Melee", Languages = new[] { "Melee", "Nahkampf", "Mêlée" } });
// Game data is a loaded asset that LocalizationManager.Sources does not list.
var data = new LanguageSourceAsset { mSource = new LanguageSourceData(languages) };
data.mSource.mTerms.Add(new TermData { Term = "Abilities/Melee", Languages = new[] { "Melee", "Nahkampf", "Mêlée" } });
data.mSource.mTerms.Add(new TermData { Term = "Abilities/Ranged", Languages = new[] { "Ranged", "Fernkampf", "À distance" } });
data.mSource.mTerms.Add(new TermData { Term = "Abilities/Shield", Languages = new[] { "Shield", "Schild", "Bouclier" } });
LocalizationManager.CurrentLanguage = "German";
LocalizationManager.OnLocalizeEvent += () =>
{
    Console.WriteLine("--- screen (" + LocalizationManager.CurrentLanguage + ") ---");
    foreach (var term in ui.mTerms)
        Console.WriteLine("  " + term.Term + ": " + LocalizationManager.GetTranslation(term.Term));
    int index = data.mSource.GetLanguageIndex(LocalizationManager.CurrentLanguage);
    foreach (var term in data.mSource.mTerms)
        Console.WriteLine("  " + term.Term + ": " + term.Languages[index]);
};
LocalizationManager.AddSource(ui);

var typed = new ConcurrentQueue<string>();
bool ended = false;
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
        typed.Enqueue(line.Trim());
    ended = true;
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0;
while (true)
{
    Thread.Sleep(100);
    bool quit = ended;
    var keys = new List<KeyCode>();
    while (typed.TryDequeue(out var line))
    {
        int language = Array.IndexOf(languages, line);
        if (Enum.TryParse(line, out KeyCode key))
            keys.Add(key);
        else if (language >= 0)
            LocalizationManager.SetLanguageAndCode(line, codes[language]);
        else if (line.Length > 0)
            Console.WriteLine("Type a key (F9), a language (" + string.Join(", ", languages) + ") or end the input.");
    }
    double now = clock.Elapsed.TotalSeconds;
    Application.RunFrame((float)(now - last), keys.ToArray());
    last = now;
    if (quit)
    {
        Application.Quit();
        return;
    }
}

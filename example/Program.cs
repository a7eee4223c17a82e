// Plays the game's part: a patched OnGUI that draws every line typed on standard input, first
// through TxtInjection.Label and then through TxtInjection.LabelX. The current folder is the game's.
using System;
using UnityEngine;
using UnityEngineGUIPatch;

new Font("Arial");
var courier = new Font("Courier");
var first = new GUIStyle { font = courier };
var second = new GUIStyle { font = courier };

string line;
while ((line = Console.ReadLine()) != null) {
    TxtInjection.Label(new Rect(10, 10, 300, 20), line, first);
    TxtInjection.LabelX(new Rect(10, 40, 300, 20), line, second);
}

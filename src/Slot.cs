/*
 * Option is one choosable entry: the id stored as a pick, display texts, game object and icon.
 * Slot groups Options under a key, scope and pick count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MT2StartPicker
{
    internal sealed class Option
    {
        public string id, name, info, sub, rich;
        public object data;
        public Sprite icon;
    }

    internal sealed class Slot
    {
        public SlotKind kind;
        public string key;
        public string label;
        public int picks;
        public Scope scope;
        public List<Option> options = new List<Option>();
    }
}

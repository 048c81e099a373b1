// Stand-in for BoneLib's BoneMenu, the in-game menu: pages of elements that a player presses. A bool toggles, a float
// steps by its increment within min..max, a function runs; each press calls the mod's callback with the new value.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        public static Page Root { get; } = new Page();

        private readonly List<Page> pages = new List<Page>();
        private readonly Dictionary<string, Func<bool, string>> elements = new Dictionary<string, Func<bool, string>>();

        public Page CreatePage(string name, Color color)
        {
            var p = new Page();
            pages.Add(p);
            elements[name] = _ => "opened";
            return p;
        }

        public void CreateBool(string name, Color color, bool value, Action<bool> callback) =>
            elements[name] = _ => { value = !value; callback(value); return value.ToString(); };

        public void CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            elements[name] = up => { value = Mathf.Clamp(value + (up ? increment : -increment), min, max); callback(value); return value.ToString(CultureInfo.InvariantCulture); };

        public void CreateFunction(string name, Color color, Action callback) =>
            elements[name] = _ => { callback(); return "done"; };

        // Presses the element of that name on this page or a page below it (a float steps up or down): its new
        // value, or null where there is none.
        public string Press(string name, bool up)
        {
            if (elements.TryGetValue(name, out var press)) return press(up);
            foreach (var p in pages) if (p.Press(name, up) is string v) return v;
            return null;
        }
    }
}

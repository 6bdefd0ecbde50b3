/*
 * Stand-in for the player's screen, mouse and keyboard: runs the program's commands (ui, click, rclick,
 * hover, type, scroll, back, key, wait, place, unplace, fight, quit) against the engine stand-in, sending the pointer events
 * that the engine's event system would send, and runs frames after each so that screens move on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RoguelikeMode.Roguelike.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public class Interpreter
    {
        public const float Step = 1f / 30f;
        // Frames after each command, long enough for the screens' intros to finish.
        public const float SettleSeconds = 1f;
        public const float FightCapSeconds = 300f;

        private readonly TextWriter output;
        private List<GameObject> elements = new List<GameObject>();
        private GameObject hovered;

        public bool Finished { get; private set; }

        public Interpreter(TextWriter output)
        {
            this.output = output;
        }

        public static void RunFor(float seconds)
        {
            int frames = (int)Math.Round(seconds / Step);
            for (int i = 0; i < frames && !EngineHost.QuitRequested; i++) EngineHost.RunFrame(Step);
        }

        public void Execute(string line)
        {
            line = (line ?? "").Trim();
            if (Finished || line.Length == 0 || line.StartsWith("#")) return;
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                switch (command)
                {
                    case "ui": PrintUi(); break;
                    case "click": Click(Find(arg), PointerEventData.InputButton.Left, 0); break;
                    case "rclick": Click(Find(arg), PointerEventData.InputButton.Right, 1); break;
                    case "hover": Hover(arg); break;
                    case "type": Type(arg); break;
                    case "scroll": Scroll(arg); break;
                    case "back": Back(); break;
                    case "key": Press(arg); break;
                    case "wait": RunFor(float.Parse(arg, CultureInfo.InvariantCulture)); break;
                    case "place": Place(arg, true); break;
                    case "unplace": Place(arg, false); break;
                    case "fight": Fight(); break;
                    case "quit": Quit(); break;
                    default: output.WriteLine("Unknown command: " + command); break;
                }
            }
            catch (CommandError e)
            {
                output.WriteLine(e.Message);
            }
            catch (Exception e)
            {
                output.WriteLine("Error in '" + line + "': " + e);
            }
            // The game may close itself (Application.Quit), as from the menu's exit button.
            if (!Finished && EngineHost.QuitRequested) Quit();
        }

        private class CommandError : Exception
        {
            public CommandError(string message) : base(message) { }
        }

        // The screen in hierarchy order: texts, and each element with its number.
        private void PrintUi()
        {
            List<string> lines = new List<string>();
            elements = Collect(lines);
            foreach (string l in lines) output.WriteLine(l);
            // In a battle the field shows its units too, which hover can point at.
            foreach (string unit in GameHost.Units()) output.WriteLine("unit: " + unit);
        }

        private static List<GameObject> Collect(List<string> lines)
        {
            List<GameObject> found = new List<GameObject>();
            HashSet<TMP_Text> labels = new HashSet<TMP_Text>();
            foreach (GameObject root in EngineHost.RootObjects()) Walk(root.transform, found, lines, labels);
            return found;
        }

        private static void Walk(Transform t, List<GameObject> found, List<string> lines, HashSet<TMP_Text> labels)
        {
            GameObject go = t.gameObject;
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            if (!go.activeInHierarchy || (group != null && group.enabled && group.alpha <= 0f)) return;
            if (IsElement(go))
            {
                found.Add(go);
                Selectable selectable = go.GetComponent<Selectable>();
                string state = selectable != null && !selectable.interactable ? " (disabled)" : "";
                lines?.Add("[" + found.Count + "] " + Label(go, labels) + state);
            }
            else
            {
                TMP_Text text = go.GetComponent<TMP_Text>();
                string shown = text != null && text.enabled && !labels.Contains(text) ? Clean(text.text) : "";
                if (shown.Length > 0) lines?.Add(shown);
            }
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), found, lines, labels);
        }

        // A pointer or wheel target that an enclosing CanvasGroup does not shut off.
        private static bool IsElement(GameObject go)
        {
            bool handler = !WheelOnly(go) || go.GetComponents<Component>().Any(c => c is Behaviour b && b.enabled && c is IScrollHandler);
            if (!handler) return false;
            bool selectable = go.GetComponent<Selectable>() != null;
            for (Transform p = go.transform; p != null; p = p.parent)
            {
                CanvasGroup group = p.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled) continue;
                if (!group.blocksRaycasts || (selectable && !group.interactable)) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }

        // Whether nothing on the object takes the pointer but the wheel (or nothing at all).
        private static bool WheelOnly(GameObject go) => !go.GetComponents<Component>().Any(c => c is Behaviour b && b.enabled &&
            (c is IPointerClickHandler || c is IPointerDownHandler || c is IPointerEnterHandler || c is TMP_InputField));

        // The element's first non-empty text below it, else its object's name; a card drawn by a rig
        // onto a texture shows its rig's texts instead. A panel that takes only the wheel is named by its
        // object, as the texts below it belong to what it holds.
        private static string Label(GameObject go, HashSet<TMP_Text> labels)
        {
            if (WheelOnly(go)) return go.name;
            string face = RigTexts(go, labels);
            if (face != null) return face;
            foreach (TMP_Text text in go.GetComponentsInChildren<TMP_Text>())
            {
                string shown = text.enabled ? Clean(text.text) : "";
                if (shown.Length == 0) continue;
                if (labels != null) labels.Add(text);
                return shown;
            }
            return go.name;
        }

        // The texts a view's preview rig shows: active, not faded out, and facing its camera, which looks along +Z.
        private static string RigTexts(GameObject go, HashSet<TMP_Text> labels)
        {
            foreach (Component c in go.GetComponents<Component>())
                for (Type t = c?.GetType(); t != null; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!(f.GetValue(c) is PreviewRig rig) || rig.Root == null) continue;
                        TMP_Text[] all = rig.Root.GetComponentsInChildren<TMP_Text>();
                        if (labels != null) labels.UnionWith(all);
                        string[] texts = all.Where(x => x.enabled && x.color.a > 0.01f && Vector3.Dot(x.transform.forward, Vector3.forward) > 0f)
                            .Select(x => Clean(x.text)).Where(x => x.Length > 0).ToArray();
                        return texts.Length > 0 ? string.Join(" | ", texts) : null;
                    }
            return null;
        }

        private static string Clean(string text) =>
            Regex.Replace(Regex.Replace(text ?? "", "<[^>]*>", ""), @"\s+", " ").Trim();

        // By number from the last ui, else by label or name (exact first, then a part of it).
        private GameObject Find(string arg)
        {
            if (arg.Length == 0) throw new CommandError("Name an element: its number from ui, or its label.");
            if (int.TryParse(arg, out int n))
            {
                if (elements.Count == 0) elements = Collect(null);
                if (n < 1 || n > elements.Count || elements[n - 1] == null || !elements[n - 1].activeInHierarchy)
                    throw new CommandError("No element " + n + " on the screen (run ui again).");
                return elements[n - 1];
            }
            GameObject found = TryFind(arg);
            if (found == null) throw new CommandError("No element '" + arg + "' on the screen.");
            return found;
        }

        private static GameObject TryFind(string arg)
        {
            List<GameObject> all = Collect(null);
            return all.FirstOrDefault(g => string.Equals(Label(g, null), arg, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(g => string.Equals(g.name, arg, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(g => Label(g, null).IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Events go to the nearest object from the target upward that handles them, as the event system sends them.
        private static void Send<T>(GameObject target, Action<T> call) where T : class
        {
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                List<T> handlers = Handlers<T>(t.gameObject);
                if (handlers.Count == 0) continue;
                foreach (T handler in handlers) call(handler);
                return;
            }
        }

        private static List<T> Handlers<T>(GameObject go) where T : class =>
            go.GetComponents<Component>().Where(c => c is Behaviour b && b.isActiveAndEnabled).OfType<T>().ToList();

        private static PointerEventData Pointer(PointerEventData.InputButton button) =>
            new PointerEventData(EventSystem.current) { button = button };

        private void Click(GameObject target, PointerEventData.InputButton button, int mouseButton)
        {
            MoveTo(target);
            EngineHost.SetMouseButton(mouseButton, true);
            Send<IPointerDownHandler>(target, h => h.OnPointerDown(Pointer(button)));
            EngineHost.RunFrame(Step);
            EngineHost.SetMouseButton(mouseButton, false);
            Send<IPointerUpHandler>(target, h => h.OnPointerUp(Pointer(button)));
            Send<IPointerClickHandler>(target, h => h.OnPointerClick(Pointer(button)));
            RunFor(SettleSeconds);
        }

        private void Hover(string arg)
        {
            // Off the screen's elements, the pointer may rest on a unit of the battle.
            GameObject target = int.TryParse(arg, out _) ? Find(arg) : TryFind(arg);
            if (target != null) MoveTo(target);
            else
            {
                // Onto a unit the pointer first leaves for the empty field, so that a tooltip it rests on lets go.
                GameHost.HoverUnit("");
                EngineHost.MousePosition = Vector3.zero;
                MoveTo(null);
                RunFor(SettleSeconds);
                if (!GameHost.HoverUnit(arg)) throw new CommandError("No element or unit '" + arg + "'.");
            }
            RunFor(SettleSeconds);
        }

        // Moves the mouse onto the target (null: off the UI, onto the field); objects left get pointer-exit,
        // objects entered pointer-enter.
        private void MoveTo(GameObject target)
        {
            RectTransform rect = target != null ? target.transform as RectTransform : null;
            if (rect != null) EngineHost.MousePosition = rect.TransformPoint(rect.rect.center);
            EngineHost.PointerOverUI = target != null;
            List<GameObject> before = Chain(hovered), after = Chain(target);
            foreach (GameObject g in before.Where(g => !after.Contains(g)))
                foreach (IPointerExitHandler h in Handlers<IPointerExitHandler>(g))
                    h.OnPointerExit(Pointer(PointerEventData.InputButton.Left));
            foreach (GameObject g in after.Where(g => !before.Contains(g)))
                foreach (IPointerEnterHandler h in Handlers<IPointerEnterHandler>(g))
                    h.OnPointerEnter(Pointer(PointerEventData.InputButton.Left));
            hovered = target;
        }

        private static List<GameObject> Chain(GameObject go)
        {
            List<GameObject> chain = new List<GameObject>();
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            return chain;
        }

        // type <n|text> <value>: the value is the last word.
        private void Type(string arg)
        {
            int space = arg.LastIndexOf(' ');
            if (space < 0) throw new CommandError("Usage: type <n|text> <value>");
            GameObject target = Find(arg.Substring(0, space).Trim());
            TMP_InputField field = target.GetComponentInChildren<TMP_InputField>();
            if (field == null) throw new CommandError("'" + Label(target, null) + "' is no input field.");
            MoveTo(target);
            field.EndEdit(arg.Substring(space + 1));
            RunFor(SettleSeconds);
        }

        // scroll <n|text> <ticks>: turns the mouse wheel over an element, one detent a frame; positive scrolls down.
        private void Scroll(string arg)
        {
            int space = arg.LastIndexOf(' ');
            if (space < 0 || !int.TryParse(arg.Substring(space + 1), out int ticks)) throw new CommandError("Usage: scroll <n|text> <ticks>");
            GameObject target = Find(arg.Substring(0, space).Trim());
            MoveTo(target);
            for (int i = 0; i < Math.Abs(ticks); i++)
            {
                PointerEventData wheel = Pointer(PointerEventData.InputButton.Left);
                wheel.scrollDelta = new Vector2(0f, -Math.Sign(ticks));
                Send<IScrollHandler>(target, h => h.OnScroll(wheel));
                EngineHost.MouseScroll = wheel.scrollDelta.y;
                EngineHost.RunFrame(Step);
            }
            RunFor(SettleSeconds);
        }

        // The game's back input is read from the Escape key, held for one frame.
        private static void Back()
        {
            EngineHost.SetKey(KeyCode.Escape, true);
            EngineHost.RunFrame(Step);
            EngineHost.SetKey(KeyCode.Escape, false);
            RunFor(SettleSeconds);
        }

        // key <name>: a key of the keyboard (by its KeyCode name, e.g. RightArrow), held for one frame.
        private static void Press(string arg)
        {
            if (!Enum.TryParse(arg, true, out KeyCode key)) throw new CommandError("No key '" + arg + "'.");
            EngineHost.SetKey(key, true);
            EngineHost.RunFrame(Step);
            EngineHost.SetKey(key, false);
            RunFor(SettleSeconds);
        }

        // place|unplace <unit> [count]: a last word that is a number is the count.
        private void Place(string arg, bool place)
        {
            int space = arg.LastIndexOf(' ');
            int count = 1;
            if (space > 0 && int.TryParse(arg.Substring(space + 1), out int n))
            {
                count = n;
                arg = arg.Substring(0, space).Trim();
            }
            string message;
            if (place) GameHost.PlaceUnit(arg, count, out message);
            else GameHost.UnplaceUnit(arg, count, out message);
            output.WriteLine(message);
            RunFor(SettleSeconds);
        }

        // Starts the battle as the start button does and runs it until the game decides the winner.
        private void Fight()
        {
            if (!GameHost.InPlacement) throw new CommandError("No battle is in its placement phase.");
            GameHost.StartBattle();
            float seconds = 0f;
            for (; !GameHost.WinnerDecided && seconds < FightCapSeconds && !EngineHost.QuitRequested; seconds += Step) EngineHost.RunFrame(Step);
            output.WriteLine(GameHost.WinnerDecided
                ? "The battle ended after " + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s."
                : "No winner after " + FightCapSeconds + " s.");
            foreach (string unit in GameHost.Units()) output.WriteLine("  " + unit);
            RunFor(SettleSeconds);
        }

        private void Quit()
        {
            // The quit takes effect at the end of the next frame: OnApplicationQuit, then every object goes.
            EngineHost.Quit();
            EngineHost.RunFrame(Step);
            Finished = true;
        }
    }
}

// Stand-in for the Unity engine (UnityEngine.UIElements UIDocument, PanelSettings, VisualTreeAsset): documents put their
// root into a runtime panel; UXML files are read with System.Xml into element trees; of the USS files they name, the
// single-class rules are read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>Settings shared by the documents of one panel.</summary>
    public class PanelSettings : ScriptableObject
    {
        /// <summary>Scale of the panel's UI; kept, nothing is drawn.</summary>
        public float scale = 1f;
    }

    /// <summary>Shows a visual tree asset in a runtime panel; rootVisualElement holds the cloned tree.</summary>
    public class UIDocument : MonoBehaviour
    {
        private VisualTreeAsset treeAsset;
        private PanelSettings settings;
        private float order;
        private TemplateContainer root;

        public PanelSettings panelSettings
        {
            get => settings;
            set { settings = value; if (root != null && root.parent != null) Attach(); }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => treeAsset;
            set
            {
                treeAsset = value;
                if (root == null) return;
                root.Clear();
                treeAsset?.CloneTree(root);
            }
        }

        public float sortingOrder
        {
            get => order;
            set { order = value; if (root != null && root.parent != null) Attach(); }
        }

        /// <summary>The document's root, attached to its panel (created with the cloned asset on first use).</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null)
                {
                    root = new TemplateContainer { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
                    root.style.position = Position.Absolute;
                    root.style.left = 0f;
                    root.style.top = 0f;
                    root.style.right = 0f;
                    root.style.bottom = 0f;
                    treeAsset?.CloneTree(root);
                    if (isActiveAndEnabled) Attach();
                }
                return root;
            }
        }

        /// <summary>Puts the root into the panel after the documents with a lower or equal sorting order.</summary>
        private void Attach()
        {
            VisualElement tree = Panel.For(settings).visualTree;
            root.RemoveFromHierarchy();
            int i = 0;
            for (; i < tree.hierarchy.childCount; i++)
                if (tree.hierarchy[i].userData is UIDocument d && d.order > order) break;
            root.userData = this;
            tree.hierarchy.Insert(i, root);
        }

        private void OnEnable()
        {
            if (root != null && root.parent == null) Attach();
            else if (root == null) _ = rootVisualElement;
        }

        private void OnDisable() => root?.RemoveFromHierarchy();
        private void OnDestroy() => root?.RemoveFromHierarchy();
    }

    /// <summary>A UXML document: clones into elements by tag with their attributes and inline style.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        private XElement document;
        private string directory;

        /// <summary>Reads a .uxml file; null when it cannot be read or parsed, or is another asset (a .uss beside it).</summary>
        internal static VisualTreeAsset LoadFromFile(string fullPath)
        {
            if (!fullPath.EndsWith(".uxml", StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                XDocument x = XDocument.Load(fullPath);
                var asset = new VisualTreeAsset { document = x.Root, directory = Path.GetDirectoryName(fullPath) };
                asset.name = Path.GetFileNameWithoutExtension(fullPath);
                return asset;
            }
            catch (Exception ex)
            {
                Debug.LogError("[VisualTreeAsset] Cannot read " + fullPath + ": " + ex.Message);
                return null;
            }
        }

        public TemplateContainer Instantiate() => CloneTree();

        public TemplateContainer CloneTree()
        {
            var container = new TemplateContainer(name);
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            if (document == null || target == null) return;
            var templates = new Dictionary<string, string>();
            foreach (XElement child in document.Elements())
            {
                VisualElement e = Build(child, templates);
                if (e != null) target.Add(e);
            }
        }

        private VisualElement Build(XElement x, Dictionary<string, string> templates)
        {
            string tag = x.Name.LocalName;
            if (tag == "Style")
            {
                LoadStyleSheet(Path.Combine(directory ?? "", (string)x.Attribute("src") ?? ""));
                return null;
            }
            if (tag == "Template")
            {
                string src = (string)x.Attribute("src") ?? (string)x.Attribute("path");
                if (src != null) templates[(string)x.Attribute("name") ?? Path.GetFileNameWithoutExtension(src)] = src;
                return null;
            }
            VisualElement e;
            if (tag == "Instance")
            {
                string t = (string)x.Attribute("template");
                var container = new TemplateContainer(t);
                if (t != null && templates.TryGetValue(t, out string src))
                {
                    string path = Path.Combine(directory ?? "", src);
                    if (!File.Exists(path)) path = Path.Combine(directory ?? "", Path.GetFileName(src.Split('?')[0]));
                    LoadFromFile(path)?.CloneTree(container);
                }
                e = container;
            }
            else
            {
                Type type = ResolveType(tag);
                try { e = (VisualElement)Activator.CreateInstance(type); }
                catch (Exception) { e = new VisualElement(); }
            }
            // Choices go first and the value last, so the value is checked against them and against the slider range.
            var attributes = new List<XAttribute>(x.Attributes());
            attributes.RemoveAll(a => a.IsNamespaceDeclaration);
            attributes.Sort((a, b) => Rank(a).CompareTo(Rank(b)));
            foreach (XAttribute a in attributes) ApplyAttribute(e, a.Name.LocalName, a.Value);
            foreach (XElement child in x.Elements())
            {
                if (child.Name.LocalName == "AttributeOverrides")
                {
                    VisualElement target = e.Q((string)child.Attribute("element-name"));
                    if (target != null)
                        foreach (XAttribute a in child.Attributes())
                            if (!a.IsNamespaceDeclaration && a.Name.LocalName != "element-name") ApplyAttribute(target, a.Name.LocalName, a.Value);
                    continue;
                }
                VisualElement c = Build(child, templates);
                if (c != null) e.Add(c);
            }
            return e;
        }

        /// <summary>Reads the `.class { prop: value; }` rules of a .uss file into the class rules every element's style reads.</summary>
        private static void LoadStyleSheet(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("[VisualTreeAsset] Cannot read " + path);
                return;
            }
            string css = Regex.Replace(File.ReadAllText(path), @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (string block in css.Split('}'))
            {
                int open = block.IndexOf('{');
                string selector = open < 0 ? "" : block.Substring(0, open).Trim();
                // Only selectors that begin with a dot are read. Type, #name and :root selectors
                // are skipped. A compound, descendant or pseudo-class selector such as ".a .b" or
                // ".a:hover" is stored under its whole remaining text ("a .b") as if it were one
                // class name, whereas Unity matches these selector forms against the element tree.
                if (!selector.StartsWith(".")) continue;
                var rule = new Dictionary<string, object>();
                foreach (string decl in block.Substring(open + 1).Split(';'))
                {
                    int colon = decl.IndexOf(':');
                    PropertyInfo p = colon < 0 ? null : typeof(IStyle).GetProperty(Camel(decl.Substring(0, colon).Trim()));
                    object v = p == null ? null : StyleValue(p.PropertyType, decl.Substring(colon + 1).Trim());
                    if (v != null) rule[p.Name] = v;
                }
                // Each rule goes into one table shared by every element of every panel, so a class
                // styled by one sheet applies everywhere. A later sheet naming the same class
                // replaces the whole earlier rule. Unity, by contrast, attaches a sheet to the
                // element tree that references it and merges declarations from all matching rules
                // by specificity and order.
                InlineStyle.classRules[selector.Substring(1)] = rule;
            }
        }

        private static int Rank(XAttribute a) => a.Name.LocalName switch { "choices" => 0, "index" => 2, "value" => 3, _ => 1 };

        /// <summary>A UIElements type by tag, else a VisualElement subclass of that name in a loaded assembly, else VisualElement.</summary>
        private static Type ResolveType(string tag)
        {
            if (typeCache.TryGetValue(tag, out Type t)) return t;
            t = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + tag);
            if (t == null)
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                    foreach (Type c in types)
                        if (c != null && (c.FullName == tag || c.Name == tag) && typeof(VisualElement).IsAssignableFrom(c)
                            && !c.IsAbstract && c.GetConstructor(Type.EmptyTypes) != null) { t = c; break; }
                    if (t != null) break;
                }
            }
            if (t == null || !typeof(VisualElement).IsAssignableFrom(t) || t.IsAbstract || t.GetConstructor(Type.EmptyTypes) == null)
                t = typeof(VisualElement);
            return typeCache[tag] = t;
        }

        private static string Camel(string kebab)
        {
            string[] parts = kebab.TrimStart('-').Split('-');
            string s = parts[0];
            for (int i = 1; i < parts.Length; i++)
                if (parts[i].Length > 0) s += char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            return s;
        }

        private static void ApplyAttribute(VisualElement e, string attr, string value)
        {
            switch (attr)
            {
                case "name": e.name = value; return;
                case "class":
                    foreach (string c in value.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                    return;
                case "style": ApplyInlineStyle(e, value); return;
                case "enabled": e.SetEnabled(!string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)); return;
                case "choices":
                    if (e is DropdownField d)
                    {
                        string current = d.value;
                        d.choices = new List<string>(Array.ConvertAll(value.Split(','), s => s.Trim()));
                        d.SetValueWithoutNotify(current);
                    }
                    return;
            }
            string prop = Camel(attr);
            foreach (PropertyInfo p in e.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!string.Equals(p.Name, prop, StringComparison.OrdinalIgnoreCase) || !p.CanWrite) continue;
                object v = Convert(value, p.PropertyType);
                if (v == null) continue;
                try { p.SetValue(e, v); } catch (TargetInvocationException) { }
                return;
            }
        }

        private static object Convert(string s, Type t)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(int) && int.TryParse(s, NumberStyles.Integer, inv, out int i)) return i;
            if (t == typeof(long) && long.TryParse(s, NumberStyles.Integer, inv, out long l)) return l;
            if (t == typeof(float) && float.TryParse(s, NumberStyles.Float, inv, out float f)) return f;
            if (t == typeof(char) && s.Length > 0) return s[0];
            if (t.IsEnum)
            {
                try { return Enum.Parse(t, s.Replace("-", ""), true); } catch (ArgumentException) { }
            }
            return null;
        }

        /// <summary>Applies `prop: value;` pairs of a style attribute to the element's inline style.</summary>
        private static void ApplyInlineStyle(VisualElement e, string css)
        {
            foreach (string decl in css.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon < 0) continue;
                string prop = decl.Substring(0, colon).Trim(), value = decl.Substring(colon + 1).Trim();
                string[] v = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (prop)
                {
                    case "margin": Box(e, "margin{0}", v); break;
                    case "padding": Box(e, "padding{0}", v); break;
                    case "border-width": Box(e, "border{0}Width", v); break;
                    case "border-color": Box(e, "border{0}Color", v); break;
                    case "border-radius":
                        Set(e, "borderTopLeftRadius", v.Length > 0 ? v[0] : "0");
                        Set(e, "borderTopRightRadius", v.Length > 1 ? v[1] : v[0]);
                        Set(e, "borderBottomRightRadius", v.Length > 2 ? v[2] : v[0]);
                        Set(e, "borderBottomLeftRadius", v.Length > 3 ? v[3] : v.Length > 1 ? v[1] : v[0]);
                        break;
                    case "flex":
                        if (v.Length > 0) Set(e, "flexGrow", v[0]);
                        if (v.Length > 1) Set(e, "flexShrink", v[1]);
                        if (v.Length > 2) Set(e, "flexBasis", v[2]);
                        break;
                    case "-unity-font-style": Set(e, "unityFontStyleAndWeight", value); break;
                    default: Set(e, Camel(prop), value); break;
                }
            }
        }

        private static void Box(VisualElement e, string pattern, string[] v)
        {
            if (v.Length == 0) return;
            string top = v[0], right = v.Length > 1 ? v[1] : top, bottom = v.Length > 2 ? v[2] : top, left = v.Length > 3 ? v[3] : right;
            Set(e, string.Format(pattern, "Top"), top);
            Set(e, string.Format(pattern, "Right"), right);
            Set(e, string.Format(pattern, "Bottom"), bottom);
            Set(e, string.Format(pattern, "Left"), left);
        }

        private static void Set(VisualElement e, string property, string value)
        {
            PropertyInfo p = typeof(IStyle).GetProperty(property);
            if (p == null) return;
            object v = StyleValue(p.PropertyType, value.Trim());
            if (v != null) p.SetValue(e.style, v);
        }

        private static object StyleValue(Type t, string s)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StyleKeyword k = s == "auto" ? StyleKeyword.Auto : s == "initial" ? StyleKeyword.Initial : s == "none" ? StyleKeyword.None : StyleKeyword.Undefined;
            if (t == typeof(StyleLength))
            {
                if (k != StyleKeyword.Undefined) return new StyleLength(k);
                bool pct = s.EndsWith("%");
                string n = pct ? s.TrimEnd('%') : s.EndsWith("px") ? s.Substring(0, s.Length - 2) : s;
                return float.TryParse(n, NumberStyles.Float, inv, out float f) ? new StyleLength(new Length(f, pct ? LengthUnit.Percent : LengthUnit.Pixel)) : null;
            }
            if (t == typeof(StyleFloat))
                return float.TryParse(s.EndsWith("px") ? s.Substring(0, s.Length - 2) : s, NumberStyles.Float, inv, out float f) ? new StyleFloat(f) : null;
            if (t == typeof(StyleInt))
                return int.TryParse(s, NumberStyles.Integer, inv, out int i) ? new StyleInt(i) : null;
            if (t == typeof(StyleColor))
                return TryColor(s, out Color c) ? new StyleColor(c) : null;
            if (t == typeof(StyleList<TimeValue>))
            {
                var list = new List<TimeValue>();
                foreach (string part in s.Split(','))
                {
                    string p = part.Trim();
                    bool ms = p.EndsWith("ms");
                    if (float.TryParse(p.TrimEnd('m', 's'), NumberStyles.Float, inv, out float f))
                        list.Add(new TimeValue(f, ms ? TimeUnit.Millisecond : TimeUnit.Second));
                }
                return new StyleList<TimeValue>(list);
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(StyleEnum<>))
            {
                Type en = t.GetGenericArguments()[0];
                try { return Activator.CreateInstance(t, Enum.Parse(en, s.Replace("-", ""), true)); }
                catch (ArgumentException) { return null; }
            }
            return null;
        }

        private static bool TryColor(string s, out Color c)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            c = new Color(0f, 0f, 0f, 1f);
            if (s.StartsWith("#"))
            {
                string h = s.Substring(1);
                if (h.Length == 3 || h.Length == 4)
                {
                    string x = "";
                    foreach (char ch in h) x += new string(ch, 2);
                    h = x;
                }
                if (h.Length != 6 && h.Length != 8) return false;
                if (!uint.TryParse(h, NumberStyles.HexNumber, inv, out uint u)) return false;
                if (h.Length == 6) u = (u << 8) | 0xFF;
                c = new Color((u >> 24 & 0xFF) / 255f, (u >> 16 & 0xFF) / 255f, (u >> 8 & 0xFF) / 255f, (u & 0xFF) / 255f);
                return true;
            }
            if (s.StartsWith("rgb"))
            {
                int open = s.IndexOf('('), close = s.IndexOf(')');
                if (open < 0 || close < open) return false;
                string[] p = s.Substring(open + 1, close - open - 1).Split(',');
                if (p.Length < 3) return false;
                float r = float.Parse(p[0].Trim(), inv), g = float.Parse(p[1].Trim(), inv), b = float.Parse(p[2].Trim(), inv);
                float a = p.Length > 3 ? float.Parse(p[3].Trim(), inv) : 1f;
                c = new Color(r / 255f, g / 255f, b / 255f, a);
                return true;
            }
            // Only these color names are recognised, and any other name gives no value, so the
            // property stays unset. USS accepts the CSS color keywords instead. Here "yellow"
            // gives Unity's Color.yellow (1, 0.92, 0.016) rather than the CSS yellow (1, 1, 0).
            switch (s)
            {
                case "white": c = new Color(1f, 1f, 1f, 1f); return true;
                case "black": return true;
                case "red": c = new Color(1f, 0f, 0f, 1f); return true;
                case "green": c = new Color(0f, 1f, 0f, 1f); return true;
                case "blue": c = new Color(0f, 0f, 1f, 1f); return true;
                case "yellow": c = new Color(1f, 0.92f, 0.016f, 1f); return true;
                case "gray": case "grey": c = new Color(0.5f, 0.5f, 0.5f, 1f); return true;
                case "clear": case "transparent": c = new Color(0f, 0f, 0f, 0f); return true;
            }
            return false;
        }
    }
}

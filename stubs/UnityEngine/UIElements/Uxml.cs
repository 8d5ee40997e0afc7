// Stand-in for the Unity engine: VisualTreeAsset read from a .uxml file, and StyleSheet read from a .uss file for what decides whether an element shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class TemplateContainer : VisualElement { }

    public class VisualTreeAsset : Object
    {
        readonly XElement m_Root;
        readonly string m_Directory;

        internal VisualTreeAsset(string path)
        {
            m_Root = XDocument.Load(path).Root;
            m_Directory = Path.GetDirectoryName(path);
            name = Path.GetFileNameWithoutExtension(path);
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            foreach (var node in m_Root.Elements())
            {
                if (node.Name.LocalName == "Style")
                {
                    var sheet = StyleSheet.Load(ResolvePath((string)node.Attribute("src")));
                    target.styleSheets.Add(sheet);
                    continue;
                }
                target.Add(Create(node));
            }
        }

        string ResolvePath(string src)
        {
            src = Regex.Replace(src ?? string.Empty, @"^project://database/", string.Empty);
            src = Regex.Replace(src, @"\?.*$", string.Empty);
            if (src.StartsWith("Assets/") || src.StartsWith("/Assets/"))
                return Path.Combine(Path.GetDirectoryName(Application.dataPath), src.TrimStart('/'));
            return Path.Combine(m_Directory, src);
        }

        VisualElement Create(XElement node)
        {
            var element = UxmlTypes.Create(node.Name);
            // The value comes last, so that a slider's range is known before its value is clamped into it.
            foreach (var attr in node.Attributes().OrderBy(a => a.Name.LocalName == "value"))
                ApplyAttribute(element, attr.Name.LocalName, attr.Value);
            foreach (var child in node.Elements())
            {
                if (child.Name.LocalName == "Style")
                    element.styleSheets.Add(StyleSheet.Load(ResolvePath((string)child.Attribute("src"))));
                else
                    element.Add(Create(child));
            }
            return element;
        }

        static void ApplyAttribute(VisualElement element, string attribute, string value)
        {
            switch (attribute)
            {
                case "name":
                    element.name = value;
                    return;
                case "class":
                    foreach (var c in value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        element.AddToClassList(c);
                    return;
                case "style":
                    foreach (var decl in value.Split(';'))
                    {
                        var kv = decl.Split(':');
                        if (kv.Length != 2)
                            continue;
                        string prop = kv[0].Trim(), v = kv[1].Trim();
                        // Only display and visibility are taken from an inline style and every
                        // other declaration is dropped, whereas Unity applies all of them.
                        if (prop == "display")
                            element.style.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex;
                        else if (prop == "visibility")
                            element.style.visibility = v == "hidden" ? Visibility.Hidden : Visibility.Visible;
                    }
                    return;
                case "focusable":
                    element.focusable = value == "true";
                    return;
                case "picking-mode":
                    element.pickingMode = value == "Ignore" ? PickingMode.Ignore : PickingMode.Position;
                    return;
                case "tooltip":
                    element.tooltip = value;
                    return;
            }
            // Other attributes set the element's property of the same name (text, label, value, ...).
            string propName = Regex.Replace(attribute, "-([a-z])", m => m.Groups[1].Value.ToUpperInvariant());
            var property = element.GetType().GetProperty(propName);
            if (property == null || !property.CanWrite)
                return;
            var type = property.PropertyType;
            object converted = type == typeof(string) ? value
                : type == typeof(bool) ? value == "true"
                : type == typeof(int) ? int.Parse(value, CultureInfo.InvariantCulture)
                : type == typeof(float) ? float.Parse(value, CultureInfo.InvariantCulture)
                : type == typeof(char) ? value.FirstOrDefault()
                : type.IsEnum ? Enum.Parse(type, value, true)
                : type == typeof(List<string>) ? value.Split(',').Select(s => s.Trim()).ToList()
                : null;
            if (converted != null)
                property.SetValue(element, converted);
        }
    }

    /// <summary>UXML tags name element types: the engine's controls or the game's own [UxmlElement] classes.</summary>
    static class UxmlTypes
    {
        static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();

        internal static VisualElement Create(XName tag)
        {
            string ns = tag.NamespaceName;
            string local = tag.LocalName;
            string full = local.Contains('.') ? local : string.IsNullOrEmpty(ns) ? local : ns + "." + local;
            if (!s_Types.TryGetValue(full, out var type))
            {
                var all = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
                    .Where(t => typeof(VisualElement).IsAssignableFrom(t) && !t.IsAbstract)
                    .ToList();
                string simple = full.Substring(full.LastIndexOf('.') + 1);
                // When the full name matches no type, any element type with the same simple name
                // is used, whatever its namespace, whereas Unity resolves only the exact name.
                type = all.FirstOrDefault(t => t.FullName == full) ?? all.FirstOrDefault(t => t.Name == simple)
                    ?? throw new InvalidOperationException($"UXML: unknown element type '{full}'");
                s_Types[full] = type;
            }
            return (VisualElement)Activator.CreateInstance(type);
        }
    }

    /// <summary>A USS file, read for display and visibility on class, name and type selectors.</summary>
    public class StyleSheet : Object
    {
        static readonly Dictionary<string, StyleSheet> s_Cache = new Dictionary<string, StyleSheet>();
        readonly List<(string[][] selector, int specificity, int order, string property, string value)> m_Rules = new List<(string[][], int, int, string, string)>();

        internal static StyleSheet Load(string path)
        {
            path = Path.GetFullPath(path);
            if (s_Cache.TryGetValue(path, out var sheet))
                return sheet;
            sheet = new StyleSheet { name = Path.GetFileNameWithoutExtension(path) };
            string text = Regex.Replace(File.ReadAllText(path), @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
            int order = 0;
            foreach (Match rule in Regex.Matches(text, @"([^{}]+)\{([^}]*)\}"))
            {
                foreach (var decl in rule.Groups[2].Value.Split(';'))
                {
                    var kv = decl.Split(':');
                    if (kv.Length != 2)
                        continue;
                    string prop = kv[0].Trim();
                    if (prop != "display" && prop != "visibility")
                        continue;
                    foreach (var sel in rule.Groups[1].Value.Split(','))
                    {
                        // Selectors with a pseudo-class such as :hover are left out entirely,
                        // whereas Unity applies them while the element is in that state.
                        if (sel.Contains(':'))
                            continue;
                        // The > sign is split like a space, so A > B also matches a B nested
                        // deeper under an A, whereas Unity limits > to direct children.
                        var parts = sel.Trim().Split(new[] { ' ', '>' }, StringSplitOptions.RemoveEmptyEntries).Select(Simple).ToArray();
                        int specificity = parts.SelectMany(p => p).Sum(p => p[0] == '#' ? 100 : p[0] == '.' ? 10 : 1);
                        sheet.m_Rules.Add((parts, specificity, order++, prop, kv[1].Trim()));
                    }
                }
            }
            return s_Cache[path] = sheet;
        }

        static string[] Simple(string compound) => Regex.Matches(compound, @"[.#]?[^.#]+").Select(m => m.Value).ToArray();

        static bool Matches(VisualElement e, string[] compound) => compound.All(p =>
            p == "*" || (p[0] == '.' ? e.ClassListContains(p.Substring(1)) : p[0] == '#' ? e.name == p.Substring(1) : e.GetType().Name == p));

        static bool Matches(VisualElement e, string[][] selector)
        {
            if (!Matches(e, selector[selector.Length - 1]))
                return false;
            int i = selector.Length - 2;
            for (var a = e.parent; a != null && i >= 0; a = a.parent)
                if (Matches(a, selector[i]))
                    i--;
            return i < 0;
        }

        /// <summary>The value of a property for an element from the sheets on it and its ancestors, or null.</summary>
        internal static string Resolve(VisualElement element, string property)
        {
            string best = null;
            int bestSpec = -1, bestOrder = -1, bestDepth = -1, depth = 0;
            for (var a = element; a != null; a = a.parent, depth++)
                foreach (var sheet in a.m_StyleSheets)
                    foreach (var r in sheet.m_Rules)
                        if (r.property == property && Matches(element, r.selector))
                            if (r.specificity > bestSpec || r.specificity == bestSpec && (depth < bestDepth || depth == bestDepth && r.order > bestOrder))
                            {
                                best = r.value;
                                bestSpec = r.specificity;
                                bestOrder = r.order;
                                bestDepth = depth;
                            }
            return best;
        }
    }
}

// Stand-in for Silverlight 4's XAML parser as Application.LoadComponent uses it: builds elements
// by xmlns, sets attributes as properties or wires them as events of the component, fills the
// name scope and resource dictionaries, and adds content to Content, Children, Items or a style's setters.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    internal static class XamlReader
    {
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        public static void Load(object component, XElement root)
        {
            Dictionary<string, object> names = new Dictionary<string, object>();
            if (component is FrameworkElement fe)
                fe.NameScope = names;
            Fill(component, root, component, names);
        }

        private static object Create(XElement element, object component, Dictionary<string, object> names)
        {
            Type type = ResolveType(element.Name.NamespaceName, element.Name.LocalName);
            object created = Activator.CreateInstance(type);
            if (created is DataTemplate template)
            {
                template.Content = element.Elements().FirstOrDefault();
                return created;
            }
            Fill(created, element, component, names);
            return created;
        }

        private static void Fill(object target, XElement element, object component, Dictionary<string, object> names)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                if (attribute.IsNamespaceDeclaration || attribute.Name == XName.Get("Class", Xaml) || attribute.Name == XName.Get("Key", Xaml))
                    continue;
                if (attribute.Name == XName.Get("Name", Xaml) || attribute.Name.LocalName == "Name" && target is FrameworkElement)
                {
                    ((FrameworkElement)target).Name = attribute.Value;
                    names[attribute.Value] = target;
                }
                else
                    SetMember(target, attribute.Name.LocalName, attribute.Value, element, component);
            }

            foreach (XElement child in element.Elements())
            {
                if (child.Name.LocalName.Contains('.'))
                {
                    PropertyInfo property = target.GetType().GetProperty(child.Name.LocalName.Substring(child.Name.LocalName.IndexOf('.') + 1));
                    object current = property.GetValue(target);
                    foreach (XElement item in child.Elements())
                    {
                        object value = Create(item, component, names);
                        if (current is IDictionary dictionary)
                            dictionary[item.Attribute(XName.Get("Key", Xaml)).Value] = value;
                        else if (current is IList list)
                            list.Add(value);
                        else
                            property.SetValue(target, value);
                    }
                }
                else
                    AddContent(target, Create(child, component, names));
            }
        }

        private static void AddContent(object target, object content)
        {
            switch (target)
            {
                case Panel panel: panel.Children.Add((UIElement)content); break;
                case ItemsControl items: items.Items.Add(content); break;
                case ContentControl control: control.Content = content; break;
                case UserControl control: control.Content = (UIElement)content; break;
                case Style style: style.Setters.Add((Setter)content); break;
                // Types outside these cases throw here, while Silverlight's parser puts content
                // into whatever property the type names as its content property.
                default: throw new NotSupportedException(target.GetType().Name + " takes no content");
            }
        }

        private static void SetMember(object target, string name, string value, XElement element, object component)
        {
            EventInfo ev = target.GetType().GetEvent(name);
            if (ev != null)
            {
                MethodInfo handler = component.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                ev.AddEventHandler(target, Delegate.CreateDelegate(ev.EventHandlerType, component, handler));
                return;
            }
            if (target is Setter s && name == "Property")
            {
                s.Property = new DependencyProperty(value);
                return;
            }
            PropertyInfo property = target.GetType().GetProperty(name);
            // Attribute text goes through Convert as it stands, so markup extensions such as
            // {StaticResource} or {Binding} are not evaluated, unlike Silverlight, which resolves
            // them.
            property.SetValue(target, Convert(value, property.PropertyType, element));
        }

        internal static Type ResolveType(string xmlns, string name)
        {
            IEnumerable<Type> candidates;
            if (xmlns.StartsWith("clr-namespace:"))
            {
                string ns = xmlns.Substring("clr-namespace:".Length).Split(';')[0];
                candidates = AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes).Where(t => t.Namespace == ns);
            }
            else
                candidates = typeof(XamlReader).Assembly.GetTypes().Where(t => t.IsPublic && t.Namespace != null && t.Namespace.StartsWith("System.Windows"));
            return candidates.First(t => t.Name == name);
        }

        private static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        public static object Convert(object value, Type type, XElement context = null)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (!(value is string text))
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(Thickness))
            {
                double[] parts = text.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                return parts.Length == 1 ? new Thickness(parts[0]) : new Thickness(parts[0], parts[1], parts[2], parts[3]);
            }
            if (type == typeof(Color))
                return typeof(Colors).GetProperty(text).GetValue(null);
            if (type == typeof(Brush))
                return new SolidColorBrush((Color)Convert(text, typeof(Color)));
            if (type == typeof(Type))
            {
                string prefix = text.Contains(':') ? text.Substring(0, text.IndexOf(':')) : "";
                return ResolveType(context.GetNamespaceOfPrefix(prefix == "" ? null : prefix)?.NamespaceName ?? Presentation, text.Substring(text.IndexOf(':') + 1));
            }
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

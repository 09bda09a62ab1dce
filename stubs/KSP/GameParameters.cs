// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): GameParameters with the mods' custom parameter nodes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public class GameParameters
{
    public enum GameMode
    {
        ANY
    }

    private readonly List<CustomParameterNode> customNodes = new List<CustomParameterNode>();

    /// <summary>
    /// Creates one instance of every non-abstract CustomParameterNode subclass with a public
    /// parameterless constructor found in the loaded assemblies.
    /// </summary>
    public GameParameters()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }
            catch (Exception)
            {
                continue;
            }
            foreach (Type type in types)
            {
                if (type == null || type.IsAbstract || type.ContainsGenericParameters
                    || !typeof(CustomParameterNode).IsAssignableFrom(type)
                    || type.GetConstructor(Type.EmptyTypes) == null)
                {
                    continue;
                }
                try
                {
                    customNodes.Add((CustomParameterNode)Activator.CreateInstance(type));
                }
                catch (Exception e)
                {
                    Debug.Log("[GameParameters] cannot create " + type.FullName + ": " + (e.InnerException ?? e).Message);
                }
            }
        }
    }

    /// <summary>The node instance of type T; null when there is none.</summary>
    public T CustomParams<T>() where T : CustomParameterNode
    {
        foreach (CustomParameterNode node in customNodes)
        {
            if (node.GetType() == typeof(T))
            {
                return (T)node;
            }
        }
        foreach (CustomParameterNode node in customNodes)
        {
            if (node is T)
            {
                return (T)node;
            }
        }
        return null;
    }

    /// <summary>Stand-in only: the custom node instances, in the order they were created.</summary>
    public IEnumerable<CustomParameterNode> StandInCustomNodes
    {
        get { return customNodes.AsReadOnly(); }
    }

    /// <summary>
    /// Stand-in only: saves each custom node through its OnSave into a new child of node named
    /// after the node's type, as a game save does.
    /// </summary>
    public void Save(ConfigNode node)
    {
        foreach (CustomParameterNode custom in customNodes)
        {
            custom.OnSave(node.AddNode(custom.GetType().Name));
        }
    }

    /// <summary>
    /// Stand-in only: loads each custom node through its OnLoad from the child of node named after
    /// the node's type; a node without such a child is left as it is.
    /// </summary>
    public void Load(ConfigNode node)
    {
        foreach (CustomParameterNode custom in customNodes)
        {
            ConfigNode child = node.GetNode(custom.GetType().Name);
            if (child != null)
            {
                custom.OnLoad(child);
            }
        }
    }

    /// <summary>A mod's page of settings in the game's difficulty screen.</summary>
    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }

        public abstract string DisplaySection { get; }

        public abstract string Section { get; }

        public abstract int SectionOrder { get; }

        public abstract GameParameters.GameMode GameMode { get; }

        public abstract bool HasPresets { get; }

        /// <summary>
        /// Writes every public field carrying a CustomParameterUI attribute (autoPersistance on) as
        /// "name = value", numbers in the invariant culture.
        /// </summary>
        public virtual void OnSave(ConfigNode node)
        {
            if (node == null)
            {
                return;
            }
            foreach (FieldInfo field in PersistedFields())
            {
                node.SetValue(field.Name, Convert.ToString(field.GetValue(this), CultureInfo.InvariantCulture), true);
            }
        }

        /// <summary>
        /// Reads back what OnSave writes. A missing or unparsable value keeps the field's current value.
        /// </summary>
        public virtual void OnLoad(ConfigNode node)
        {
            if (node == null)
            {
                return;
            }
            foreach (FieldInfo field in PersistedFields())
            {
                string text = node.GetValue(field.Name);
                if (text == null)
                {
                    continue;
                }
                object value;
                if (TryParse(field.FieldType, text, out value))
                {
                    field.SetValue(this, value);
                }
            }
        }

        public virtual bool Interactible(MemberInfo member, GameParameters parameters)
        {
            return true;
        }

        public virtual bool Enabled(MemberInfo member, GameParameters parameters)
        {
            return true;
        }

        private IEnumerable<FieldInfo> PersistedFields()
        {
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                CustomParameterUI ui = (CustomParameterUI)Attribute.GetCustomAttribute(field, typeof(CustomParameterUI), true);
                if (ui != null && ui.autoPersistance && !field.IsInitOnly)
                {
                    yield return field;
                }
            }
        }

        private static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            text = text.Trim();
            if (type == typeof(string))
            {
                value = text;
                return true;
            }
            if (type == typeof(bool))
            {
                bool b;
                if (!bool.TryParse(text, out b)) return false;
                value = b;
                return true;
            }
            if (type == typeof(float))
            {
                float f;
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return false;
                value = f;
                return true;
            }
            if (type == typeof(double))
            {
                double d;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return false;
                value = d;
                return true;
            }
            if (type == typeof(int))
            {
                int i;
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return false;
                value = i;
                return true;
            }
            if (type.IsEnum)
            {
                try
                {
                    value = Enum.Parse(type, text, true);
                    return true;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
            return false;
        }
    }

    /// <summary>Shows a field on the node's difficulty page.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CustomParameterUI : Attribute
    {
        public string title;

        public string toolTip;

        /// <summary>Whether the field is saved and loaded with the game (OnSave/OnLoad base versions).</summary>
        public bool autoPersistance = true;

        public CustomParameterUI(string title)
        {
            this.title = title;
        }
    }

    /// <summary>Shows a float field as a slider.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CustomFloatParameterUI : CustomParameterUI
    {
        public float minValue;

        public float maxValue;

        public int stepCount;

        public string displayFormat;

        public bool addTextField;

        public CustomFloatParameterUI(string title) : base(title)
        {
        }
    }
}

// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): ConfigNode, a tree of name/value
// pairs read from and written to KSP's .cfg text format:
//   name = value          a value (the name is the text before the first '=', both sides trimmed)
//   NAME                  a child node: its name on one line,
//   {                     then its contents between braces
//   }
//   // comment            the rest of a line after "//" is ignored
// Save writes one tab of indent per level.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    public string name;

    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode()
    {
        name = "";
    }

    public ConfigNode(string name)
    {
        this.name = name;
    }

    /// <summary>
    /// Sets the first value called name. When there is none, adds it if createIfNotFound and returns
    /// true, or returns false.
    /// </summary>
    public bool SetValue(string name, string newValue, bool createIfNotFound)
    {
        for (int i = 0; i < values.Count; i++)
        {
            if (values[i].Key == name)
            {
                values[i] = new KeyValuePair<string, string>(name, newValue);
                return true;
            }
        }
        if (!createIfNotFound)
        {
            return false;
        }
        values.Add(new KeyValuePair<string, string>(name, newValue));
        return true;
    }

    /// <summary>Adds a value, even when one of that name exists.</summary>
    public void AddValue(string name, string value)
    {
        values.Add(new KeyValuePair<string, string>(name, value));
    }

    /// <summary>The first value called name; null if there is none.</summary>
    public string GetValue(string name)
    {
        foreach (KeyValuePair<string, string> pair in values)
        {
            if (pair.Key == name)
            {
                return pair.Value;
            }
        }
        return null;
    }

    public bool HasValue(string name)
    {
        return GetValue(name) != null;
    }

    /// <summary>Adds an empty child node called name and returns it.</summary>
    public ConfigNode AddNode(string name)
    {
        ConfigNode node = new ConfigNode(name);
        nodes.Add(node);
        return node;
    }

    /// <summary>The first child node called name; null if there is none.</summary>
    public ConfigNode GetNode(string name)
    {
        foreach (ConfigNode node in nodes)
        {
            if (node.name == name)
            {
                return node;
            }
        }
        return null;
    }

    /// <summary>Every child node called name, in order; an empty array if there is none.</summary>
    public ConfigNode[] GetNodes(string name)
    {
        List<ConfigNode> found = new List<ConfigNode>();
        foreach (ConfigNode node in nodes)
        {
            if (node.name == name)
            {
                found.Add(node);
            }
        }
        return found.ToArray();
    }

    public bool HasNode(string name)
    {
        return GetNode(name) != null;
    }

    /// <summary>Removes every child node called name.</summary>
    public void RemoveNodes(string name)
    {
        nodes.RemoveAll(node => node.name == name);
    }

    /// <summary>
    /// Writes this node to the file as a named block (NAME, then its values and child nodes between
    /// braces). A node with an empty name, such as the root Load returns, is written as its contents
    /// alone. The directory must exist. Returns false when the file cannot be written.
    /// </summary>
    public bool Save(string fileFullName)
    {
        StringBuilder text = new StringBuilder();
        if (string.IsNullOrEmpty(name))
        {
            WriteContents(text, 0);
        }
        else
        {
            WriteNode(text, 0);
        }
        try
        {
            File.WriteAllText(fileFullName, text.ToString(), new UTF8Encoding(false));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a .cfg file into a new root node (empty name) holding the file's top-level values and
    /// nodes. Null when the file is missing or cannot be read.
    /// </summary>
    public static ConfigNode Load(string fileFullName)
    {
        string[] lines;
        try
        {
            if (!File.Exists(fileFullName))
            {
                return null;
            }
            lines = File.ReadAllLines(fileFullName);
        }
        catch (Exception)
        {
            return null;
        }
        return Parse(lines);
    }

    private void WriteNode(StringBuilder text, int depth)
    {
        Indent(text, depth);
        text.Append(name).Append('\n');
        Indent(text, depth);
        text.Append("{\n");
        WriteContents(text, depth + 1);
        Indent(text, depth);
        text.Append("}\n");
    }

    private void WriteContents(StringBuilder text, int depth)
    {
        foreach (KeyValuePair<string, string> pair in values)
        {
            Indent(text, depth);
            text.Append(pair.Key).Append(" = ").Append(pair.Value).Append('\n');
        }
        foreach (ConfigNode node in nodes)
        {
            node.WriteNode(text, depth);
        }
    }

    private static void Indent(StringBuilder text, int depth)
    {
        text.Append('\t', depth);
    }

    /// <summary>
    /// Builds the tree line by line. "{" and "}" also count where they share a line with text
    /// ("NAME {", "}"); a "{" without a name line before it opens a node with an empty name; an
    /// unmatched "}" is ignored, and nodes still open at the end are closed.
    /// </summary>
    private static ConfigNode Parse(string[] lines)
    {
        ConfigNode root = new ConfigNode();
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pendingName = null;
        foreach (string rawLine in lines)
        {
            string line = rawLine;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0)
            {
                line = line.Substring(0, comment);
            }
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                if (i < line.Length && line[i] != '{' && line[i] != '}')
                {
                    continue;
                }
                string piece = line.Substring(start, i - start).Trim();
                if (piece.Length > 0)
                {
                    int eq = piece.IndexOf('=');
                    if (eq >= 0)
                    {
                        open.Peek().AddValue(piece.Substring(0, eq).Trim(), piece.Substring(eq + 1).Trim());
                        pendingName = null;
                    }
                    else
                    {
                        pendingName = piece;
                    }
                }
                if (i < line.Length)
                {
                    if (line[i] == '{')
                    {
                        open.Push(open.Peek().AddNode(pendingName ?? ""));
                        pendingName = null;
                    }
                    else if (open.Count > 1)
                    {
                        open.Pop();
                        pendingName = null;
                    }
                }
                start = i + 1;
            }
        }
        return root;
    }
}

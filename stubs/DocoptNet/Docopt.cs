// Stand-in for the DocoptNet package, which the registry does not serve: a small parser of
// docopt usage texts with only the members that yak's commands call.
using System.Collections;
using System.Text.RegularExpressions;

namespace DocoptNet
{
  /// <summary>A parsed value: a flag, a count, a string or a list of strings.</summary>
  public class ValueObject
  {
    public ValueObject(object value) { Value = value; }

    public object Value { get; }

    /// <summary>
    /// Any non-null value that is not a bool counts as true here, unlike DocoptNet, where IsTrue is
    /// true only for a bool true.
    /// </summary>
    public bool IsTrue => Value is bool b ? b : Value != null;

    public ArrayList AsList => Value as ArrayList ?? new ArrayList { Value };

    public override string ToString() =>
      Value is ArrayList list ? "[" + string.Join(", ", list.ToArray()) + "]" : Value?.ToString();
  }

  /// <summary>Thrown by Apply when the arguments do not fit the usage and exit is false.</summary>
  public class DocoptInputErrorException : Exception
  {
    public DocoptInputErrorException(string message) : base(message) { }
  }

  public class Docopt
  {
    /// <summary>
    /// Matches argv against the usage patterns of doc. Every option, argument and command of the
    /// doc gets an entry; an option or argument without a value maps to null.
    /// </summary>
    public IDictionary<string, ValueObject> Apply(string doc, string[] argv, bool help = true,
      object version = null, bool optionsFirst = false, bool exit = false)
    {
      var usage = UsageSection(doc);
      var options = ParseOptions(doc);
      var pattern = new PatternParser(FormalUsage(usage), options).Parse();
      var tokens = ParseArgv(argv, options, optionsFirst);

      // Help and version print and end the process even when exit is false; DocoptNet in that case
      // throws a DocoptExitException instead.
      if (help && tokens.Any(t => t.IsOption && (t.Name == "--help" || t.Name == "-h")))
        Finish(doc.Trim(), 0);
      if (version != null && tokens.Any(t => t.IsOption && t.Name == "--version"))
        Finish(version.ToString(), 0);

      var leaves = new List<Leaf>();
      pattern.CollectLeaves(leaves);
      var shortcutOptions = options.Where(o => !leaves.Any(l => l.Name == o.Name)).ToList();
      pattern.SetShortcut(shortcutOptions);

      var result = pattern.Match(tokens, new List<Match>());
      var matches = result.FirstOrDefault(r => r.Left.Count == 0);
      if (matches == null)
      {
        if (exit)
          Finish(usage.Trim(), 1);
        throw new DocoptInputErrorException(usage.Trim());
      }

      var dict = new Dictionary<string, ValueObject>();
      foreach (var leaf in leaves.Concat(shortcutOptions))
        dict[leaf.Name] = leaf.DefaultValue() is object d ? new ValueObject(d) : null;
      foreach (var group in matches.Collected.GroupBy(m => m.Leaf.Name))
      {
        var leaf = group.First().Leaf;
        object value;
        if (leaf.IsList)
          value = new ArrayList(group.Select(m => m.Value).ToArray());
        else if (leaf is Option o && o.ArgCount == 0 || leaf is Command)
          value = true;
        else
          value = group.Last().Value;
        dict[leaf.Name] = new ValueObject(value);
      }
      return dict;
    }

    static void Finish(string text, int code)
    {
      Console.WriteLine(text);
      Environment.Exit(code);
    }

    static string UsageSection(string doc)
    {
      var m = Regex.Match(doc, @"usage:.*?(?=\n\s*\n|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
      if (!m.Success)
        throw new ArgumentException("\"usage:\" not found in the usage text");
      return m.Value;
    }

    /// <summary>Turns "usage: prog a | prog b" into "( a ) | ( b )" around the program name.</summary>
    static string FormalUsage(string usage)
    {
      var words = usage.Substring(usage.IndexOf(':') + 1).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
      var prog = words[0];
      var parts = words.Skip(1).Select(w => w == prog ? ") | (" : w);
      return "( " + string.Join(" ", parts) + " )";
    }

    /// <summary>Reads every line of the doc that starts with a dash as an option description.</summary>
    static List<Option> ParseOptions(string doc)
    {
      var options = new List<Option>();
      foreach (var raw in doc.Split('\n'))
      {
        var line = raw.Trim();
        if (!line.StartsWith("-"))
          continue;
        var split = Regex.Split(line, @"\s{2,}", RegexOptions.None);
        var description = split.Length > 1 ? string.Join(" ", split.Skip(1)) : "";
        var option = new Option(null, null, 0);
        foreach (var word in split[0].Split(new[] { ' ', ',', '=' }, StringSplitOptions.RemoveEmptyEntries))
        {
          if (word.StartsWith("--")) option.Long = word;
          else if (word.StartsWith("-")) option.Short = word;
          else option.ArgCount = 1;
        }
        var d = Regex.Match(description, @"\[default: (.*?)\]", RegexOptions.IgnoreCase);
        if (option.ArgCount == 1 && d.Success)
          option.Default = d.Groups[1].Value;
        options.Add(option);
      }
      return options;
    }

    static List<Token> ParseArgv(string[] argv, List<Option> options, bool optionsFirst)
    {
      var tokens = new List<Token>();
      for (int i = 0; i < argv.Length; i++)
      {
        var arg = argv[i];
        if (arg == "--" || optionsFirst && tokens.Any(t => !t.IsOption))
        {
          tokens.AddRange(argv.Skip(arg == "--" ? i + 1 : i).Select(a => new Token(null, a)));
          break;
        }
        if (arg.StartsWith("--"))
        {
          var eq = arg.IndexOf('=');
          var name = eq < 0 ? arg : arg.Substring(0, eq);
          var option = options.FirstOrDefault(o => o.Long == name);
          string value = eq < 0 ? null : arg.Substring(eq + 1);
          if (option?.ArgCount == 1 && value == null && i + 1 < argv.Length)
            value = argv[++i];
          tokens.Add(new Token(option?.Name ?? name, value));
        }
        else if (arg.StartsWith("-") && arg != "-")
        {
          for (int c = 1; c < arg.Length; c++)
          {
            var name = "-" + arg[c];
            var option = options.FirstOrDefault(o => o.Short == name);
            string value = null;
            if (option?.ArgCount == 1)
            {
              value = c + 1 < arg.Length ? arg.Substring(c + 1) : i + 1 < argv.Length ? argv[++i] : null;
              c = arg.Length;
            }
            tokens.Add(new Token(option?.Name ?? name, value));
          }
        }
        else
        {
          tokens.Add(new Token(null, arg));
        }
      }
      return tokens;
    }

    /// <summary>An argv element: an option with its value, or a positional word (Name null).</summary>
    class Token
    {
      public Token(string name, string value) { Name = name; Value = value; }
      public string Name { get; }
      public string Value { get; }
      public bool IsOption => Name != null;
    }

    class Match
    {
      public Match(Leaf leaf, object value) { Leaf = leaf; Value = value; }
      public Leaf Leaf { get; }
      public object Value { get; }
    }

    class State
    {
      public State(List<Token> left, List<Match> collected) { Left = left; Collected = collected; }
      public List<Token> Left { get; }
      public List<Match> Collected { get; }
    }

    abstract class Pattern
    {
      /// <summary>Returns every way this pattern can consume tokens, each with what is left.</summary>
      public abstract IEnumerable<State> Match(List<Token> left, List<Match> collected);
      public virtual void CollectLeaves(List<Leaf> leaves) { }
      public virtual void SetShortcut(List<Option> options) { }
      public virtual void MarkList() { }
    }

    abstract class Leaf : Pattern
    {
      public virtual string Name { get; protected set; }
      public bool IsList { get; set; }
      public abstract object DefaultValue();
      public override void CollectLeaves(List<Leaf> leaves)
      {
        var same = leaves.FirstOrDefault(l => l.Name == Name);
        if (same == null) leaves.Add(this);
        else same.IsList = IsList = same.IsList || IsList;
      }
      public override void MarkList() { IsList = true; }

      protected IEnumerable<State> Take(List<Token> left, List<Match> collected, int index, object value)
      {
        if (index < 0)
          yield break;
        var rest = new List<Token>(left);
        rest.RemoveAt(index);
        yield return new State(rest, new List<Match>(collected) { new Match(this, value) });
      }
    }

    class Argument : Leaf
    {
      public Argument(string name) { Name = name; }
      public override object DefaultValue() => IsList ? new ArrayList() : null;
      public override IEnumerable<State> Match(List<Token> left, List<Match> collected)
      {
        int i = left.FindIndex(t => !t.IsOption);
        return Take(left, collected, i, i < 0 ? null : left[i].Value);
      }
    }

    class Command : Leaf
    {
      public Command(string name) { Name = name; }
      public override object DefaultValue() => false;
      public override IEnumerable<State> Match(List<Token> left, List<Match> collected)
      {
        int i = left.FindIndex(t => !t.IsOption);
        return Take(left, collected, i >= 0 && left[i].Value == Name ? i : -1, true);
      }
    }

    class Option : Leaf
    {
      public Option(string shortName, string longName, int argCount)
      {
        Short = shortName; Long = longName; ArgCount = argCount;
      }
      public string Short { get; set; }
      public string Long { get; set; }
      public override string Name => Long ?? Short;
      public int ArgCount { get; set; }
      public string Default { get; set; }
      public override object DefaultValue() => ArgCount == 0 ? false : Default;
      public override IEnumerable<State> Match(List<Token> left, List<Match> collected)
      {
        int i = left.FindIndex(t => t.Name == Name);
        if (i >= 0 && ArgCount == 1 && left[i].Value == null)
          i = -1;
        return Take(left, collected, i, i < 0 ? null : left[i].Value);
      }
    }

    class Required : Pattern
    {
      public Required(List<Pattern> children) { Children = children; }
      public List<Pattern> Children { get; }
      public override IEnumerable<State> Match(List<Token> left, List<Match> collected)
      {
        IEnumerable<State> states = new[] { new State(left, collected) };
        foreach (var child in Children)
          states = states.SelectMany(s => child.Match(s.Left, s.Collected)).ToList();
        return states;
      }
      public override void CollectLeaves(List<Leaf> leaves) { foreach (var c in Children) c.CollectLeaves(leaves); }
      public override void SetShortcut(List<Option> options) { foreach (var c in Children) c.SetShortcut(options); }
      public override void MarkList() { foreach (var c in Children) c.MarkList(); }
    }

    class Optional : Required
    {
      public Optional(List<Pattern> children) : base(children) { }
      public override IEnumerable<State> Match(List<Token> left, List<Match> collected)
      {
        // Each child may match or not, in the order written.
        IEnumerable<State> states = new[] { new State(left, collected) };
        foreach (var child in Children)
          states = states.SelectMany(s => child.Match(s.Left, s.Collected).Append(s)).ToList();
        return states;
      }
    }

    class Either : Required
    {
      public Either(List<Pattern> children) : base(children) { }
      public override IEnumerable<State> Match(List<Token> left, List<Match> collected) =>
        Children.SelectMany(c => c.Match(left, collected)).OrderBy(s => s.Left.Count).ToList();
    }

    class OneOrMore : Required
    {
      public OneOrMore(Pattern child) : base(new List<Pattern> { child }) { child.MarkList(); }
      public override IEnumerable<State> Match(List<Token> left, List<Match> collected)
      {
        var results = new List<State>();
        var frontier = Children[0].Match(left, collected).ToList();
        while (frontier.Count > 0)
        {
          results.AddRange(frontier);
          frontier = frontier.Where(s => s.Left.Count > 0)
            .SelectMany(s => Children[0].Match(s.Left, s.Collected).Where(n => n.Left.Count < s.Left.Count)).ToList();
        }
        return results.OrderBy(s => s.Left.Count).ToList();
      }
    }

    /// <summary>[options]: the described options that the patterns do not name themselves.</summary>
    class OptionsShortcut : Optional
    {
      public OptionsShortcut() : base(new List<Pattern>()) { }
      public override void SetShortcut(List<Option> options) { Children.Clear(); Children.AddRange(options); }
      public override void CollectLeaves(List<Leaf> leaves) { }
    }

    class PatternParser
    {
      readonly List<string> _tokens;
      readonly List<Option> _options;
      int _pos;

      public PatternParser(string source, List<Option> options)
      {
        _tokens = Regex.Split(Regex.Replace(source, @"([\[\]\(\)\|]|\.\.\.)", " $1 "), @"\s+")
          .Where(t => t.Length > 0).ToList();
        _options = options;
      }

      string Current => _pos < _tokens.Count ? _tokens[_pos] : null;

      public Pattern Parse()
      {
        var expr = ParseExpr();
        if (Current != null)
          throw new ArgumentException("unexpected '" + Current + "' in the usage text");
        return expr;
      }

      Pattern ParseExpr()
      {
        var alternatives = new List<Pattern> { ParseSeq() };
        while (Current == "|")
        {
          _pos++;
          alternatives.Add(ParseSeq());
        }
        return alternatives.Count == 1 ? alternatives[0] : new Either(alternatives);
      }

      Pattern ParseSeq()
      {
        var seq = new List<Pattern>();
        while (Current != null && Current != "]" && Current != ")" && Current != "|")
        {
          var atom = ParseAtom();
          if (Current == "...")
          {
            _pos++;
            atom = new OneOrMore(atom);
          }
          seq.Add(atom);
        }
        return new Required(seq);
      }

      Pattern ParseAtom()
      {
        var token = _tokens[_pos++];
        if (token == "(" || token == "[")
        {
          var expr = ParseExpr();
          _pos++; // the closing bracket
          var children = new List<Pattern> { expr };
          return token == "(" ? new Required(children) : new Optional(children);
        }
        if (token == "options")
          return new OptionsShortcut();
        if (token.StartsWith("--"))
        {
          var name = token.Split('=')[0];
          return _options.FirstOrDefault(o => o.Long == name) ?? AddOption(new Option(null, name, token.Contains('=') ? 1 : 0));
        }
        if (token.StartsWith("-") && token != "-")
        {
          var shorts = token.Substring(1).Select(c => (Pattern)(_options.FirstOrDefault(o => o.Short == "-" + c)
            ?? AddOption(new Option("-" + c, null, 0)))).ToList();
          return shorts.Count == 1 ? shorts[0] : new Required(shorts);
        }
        if (token.StartsWith("<") && token.EndsWith(">") || token.Any(char.IsLetter) && token.ToUpperInvariant() == token)
          return new Argument(token);
        return new Command(token);
      }

      Option AddOption(Option option)
      {
        _options.Add(option);
        return option;
      }
    }
  }
}

// Part of the openocd stand-in (see Program.cs): the small Tcl interpreter that OpenOCD's Tcl port
// runs requests in. Words, ';' and newlines, {} braces, "..." with backslash-quoted characters,
// [] command substitution, $var, and the few built-in commands the library sends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace OpenOCDStub
{
    class TclError : Exception
    {
        public TclError(string message) : base(message)
        {
        }
    }

    class TclReturn : Exception
    {
        public readonly string Value;

        public TclReturn(string value)
        {
            Value = value;
        }
    }

    class Tcl
    {
        public readonly Dictionary<string, Func<string[], string>> Commands = new Dictionary<string, Func<string[], string>>();
        public readonly Dictionary<string, string> Vars = new Dictionary<string, string>();
        public readonly Dictionary<string, Dictionary<string, string>> Arrays = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Finds commands not in Commands by name (e.g. chip.cpu), or returns null.</summary>
        public Func<string, Func<string[], string>> Lookup = name => null;

        /// <summary>Runs commands no one knows; null makes them errors.</summary>
        public Func<string[], string> Unknown;

        StringBuilder mCapture;

        public Tcl()
        {
            Commands["set"] = a =>
            {
                if (a.Length > 2)
                {
                    Vars[a[1]] = a[2];
                }
                return Get(a[1]);
            };
            Commands["unset"] = a =>
            {
                foreach (string name in a.Skip(1))
                {
                    // Options such as -nocomplain are taken as variable names here and fail,
                    // whereas Tcl's unset accepts them.
                    if (!Vars.Remove(name) && !Arrays.Remove(name))
                    {
                        throw new TclError($"can't unset \"{name}\": no such variable");
                    }
                }
                return "";
            };
            Commands["info"] = a =>
            {
                if (a[1] != "exists")
                {
                    throw new TclError($"unknown or ambiguous subcommand \"{a[1]}\"");
                }
                return Vars.ContainsKey(a[2]) || Arrays.ContainsKey(a[2]) ? "1" : "0";
            };
            Commands["array"] = a =>
            {
                if (a[1] != "set")
                {
                    throw new TclError($"unknown or ambiguous subcommand \"{a[1]}\"");
                }
                List<string> items = List(a[3]);
                if ((items.Count & 1) != 0)
                {
                    throw new TclError("list must have an even number of elements");
                }
                Dictionary<string, string> array;
                if (!Arrays.TryGetValue(a[2], out array))
                {
                    Arrays[a[2]] = array = new Dictionary<string, string>();
                }
                for (int i = 0; i < items.Count; i += 2)
                {
                    array[items[i]] = items[i + 1];
                }
                return "";
            };
            Commands["if"] = If;
            Commands["return"] = a => throw new TclReturn(a.Length > 1 ? a[a.Length - 1] : "");
            Commands["eval"] = a => Eval(String.Join(" ", a.Skip(1)));
            Commands["lindex"] = a =>
            {
                List<string> items = List(a[1]);
                // An index such as end, which Tcl's lindex accepts, does not parse here and
                // becomes an expected-integer error.
                int index = Int32.Parse(a[2]);
                return index >= 0 && index < items.Count ? items[index] : "";
            };
            Commands["capture"] = a =>
            {
                StringBuilder outer = mCapture;
                mCapture = new StringBuilder();
                try
                {
                    string result = Eval(a[1]);
                    return mCapture.ToString() + result;
                }
                finally
                {
                    mCapture = outer;
                }
            };
            Commands["sleep"] = a =>
            {
                Thread.Sleep((int)Bench.Number(a[1]));
                return "";
            };
        }

        /// <summary>Command output: into the enclosing capture, or onto stdout.</summary>
        public void Print(string text)
        {
            if (mCapture != null)
            {
                mCapture.Append(text);
            }
            else
            {
                Console.Out.Write(text);
                Console.Out.Flush();
            }
        }

        public string Get(string name)
        {
            string value;
            Dictionary<string, string> array;
            if (Vars.TryGetValue(name, out value))
            {
                return value;
            }
            if (Arrays.TryGetValue(name, out array))
            {
                // Reading an array by its bare name gives its keys and values as a list here,
                // where Tcl itself reports that the variable is an array.
                return String.Join(" ", array.SelectMany(p => new[] { Quote(p.Key), Quote(p.Value) }));
            }
            throw new TclError($"can't read \"{name}\": no such variable");
        }

        static string Quote(string word)
        {
            return word.Length == 0 || word.Any(c => " \t\n;{}[]$\"\\".IndexOf(c) >= 0) ? "{" + word + "}" : word;
        }

        /// <summary>Runs a script; its result is the last non-empty command result.</summary>
        public string Eval(string script)
        {
            string result = "";
            int i = 0;
            while (i < script.Length)
            {
                List<string> words = Parse(script, ref i, true);
                if (words.Count > 0)
                {
                    string r = Invoke(words.ToArray());
                    // In Tcl, a script's result is that of its last command even when it is empty;
                    // here an empty result keeps the one before it.
                    if (r != "")
                    {
                        result = r;
                    }
                }
            }
            return result;
        }

        string Invoke(string[] words)
        {
            Func<string[], string> command;
            if (!Commands.TryGetValue(words[0], out command) && (command = Lookup(words[0])) == null)
            {
                command = Unknown ?? throw new TclError($"invalid command name \"{words[0]}\"");
            }
            try
            {
                return command(words);
            }
            catch (IndexOutOfRangeException)
            {
                throw new TclError($"wrong # args: \"{String.Join(" ", words)}\"");
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                throw new TclError($"expected integer in \"{String.Join(" ", words)}\"");
            }
        }

        /// <summary>The words of one command (or all elements of a list when subst is false).</summary>
        List<string> Parse(string s, ref int i, bool subst)
        {
            List<string> words = new List<string>();
            while (i < s.Length && (Char.IsWhiteSpace(s[i]) || (subst && s[i] == ';')))
            {
                i++;
            }
            while (i < s.Length)
            {
                char c = s[i];
                // A '#' at the start of a command is not a comment here, unlike in Tcl; it becomes
                // the command name.
                if (subst && (c == ';' || c == '\n'))
                {
                    i++;
                    break;
                }
                if (Char.IsWhiteSpace(c))
                {
                    i++;
                }
                else
                {
                    words.Add(Word(s, ref i, subst));
                }
            }
            return words;
        }

        string Word(string s, ref int i, bool subst)
        {
            StringBuilder word = new StringBuilder();
            if (s[i] == '{')
            {
                int start = ++i;
                for (int depth = 1; depth > 0; i++)
                {
                    if (i >= s.Length)
                    {
                        throw new TclError("missing close-brace");
                    }
                    depth += s[i] == '{' ? 1 : s[i] == '}' ? -1 : 0;
                    i += s[i] == '\\' ? 1 : 0;
                }
                return s.Substring(start, i - 1 - start);
            }
            if (s[i] == '"')
            {
                for (i++; ; )
                {
                    if (i >= s.Length)
                    {
                        throw new TclError("missing \"");
                    }
                    if (s[i] == '"')
                    {
                        i++;
                        return word.ToString();
                    }
                    Unit(s, ref i, word, subst);
                }
            }
            while (i < s.Length && !Char.IsWhiteSpace(s[i]) && !(subst && s[i] == ';'))
            {
                Unit(s, ref i, word, subst);
            }
            return word.ToString();
        }

        /// <summary>Substitutes every $, [] and backslash in text, as inside "...".</summary>
        public string Subst(string text)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < text.Length; )
            {
                Unit(text, ref i, result, true);
            }
            return result.ToString();
        }

        /// <summary>One character, backslash-quoted character, variable or command substitution.</summary>
        void Unit(string s, ref int i, StringBuilder into, bool subst)
        {
            char c = s[i++];
            if (c == '\\' && i < s.Length)
            {
                // A backslash only keeps the next character, so \n yields n, unlike in Tcl, which
                // turns \n, \t and the like into control characters.
                into.Append(s[i++]);
            }
            else if (subst && c == '[')
            {
                int start = i;
                for (int depth = 1; ; i++)
                {
                    if (i >= s.Length)
                    {
                        throw new TclError("missing close-bracket");
                    }
                    depth += s[i] == '[' ? 1 : s[i] == ']' ? -1 : 0;
                    if (depth == 0)
                    {
                        break;
                    }
                    i += s[i] == '\\' ? 1 : 0;
                }
                into.Append(Eval(s.Substring(start, i++ - start)));
            }
            else if (subst && c == '$' && i < s.Length && (Char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == ':'))
            {
                // Only bare names are read after '$': Tcl's ${name} form leaves the '$' as text
                // here, and in $name(key) only name is substituted.
                int start = i;
                while (i < s.Length && (Char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == ':'))
                {
                    i++;
                }
                into.Append(Get(s.Substring(start, i - start)));
            }
            else
            {
                into.Append(c);
            }
        }

        public List<string> List(string text)
        {
            int i = 0;
            return Parse(text, ref i, false);
        }

        /// <summary>if {condition} {body}: the condition, after substitution, is a number.</summary>
        string If(string[] a)
        {
            // Words after the body, such as else or elseif branches, are ignored, unlike in Tcl's
            // if.
            return Bench.Number64(Subst(a[1]).Trim()) != 0 ? Eval(a[2]) : "";
        }
    }
}

// Stand-in for the other engine-side libraries the game ships: Cinemachine (the brain and its camera-updated
// event), NodeCanvas / FlowCanvas (graphs of nodes with value ports a run wires), and Expressive, the
// formula calculator (a small parser of numbers, strings, [variables], registered functions, arithmetic,
// comparisons and logic).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Expressive.Expressions;
using UnityEngine;

namespace Cinemachine
{
    public static class CinemachineCore
    {
        public static UnityEngine.Events.UnityEvent<CinemachineBrain> CameraUpdatedEvent = new UnityEngine.Events.UnityEvent<CinemachineBrain>();
    }

    /// <summary>Tells CameraUpdatedEvent after every frame's camera update (LateUpdate).</summary>
    public class CinemachineBrain : MonoBehaviour
    {
        /// <summary>
        /// Only the event is raised, with no camera work done before it. Cinemachine's brain first
        /// updates its virtual cameras and positions the camera.
        /// </summary>
        private void LateUpdate() => CinemachineCore.CameraUpdatedEvent.Invoke(this);
    }
}

namespace NodeCanvas.Framework
{
    public class Node { }

    public class Graph
    {
        public List<Node> allNodes { get; set; } = new List<Node>();
    }
}

namespace FlowCanvas
{
    using NodeCanvas.Framework;

    public class FlowScriptController : MonoBehaviour
    {
        public Graph graph { get; set; }
    }

    public class FlowNode : Node
    {
        private readonly Dictionary<string, Port> inputPorts = new Dictionary<string, Port>();

        /// <summary>
        /// The type argument is ignored and the port is a plain ValueInput, whereas FlowCanvas
        /// returns a ValueInput&lt;T&gt; typed to it. A second port with the same name replaces the
        /// first in the lookup.
        /// </summary>
        public ValueInput AddValueInput<T>(string name)
        {
            var port = new ValueInput { parent = this };
            inputPorts[name] = port;
            return port;
        }

        public Port GetInputPort(string ID) => inputPorts.TryGetValue(ID, out Port p) ? p : null;
    }

    public class Port
    {
        public FlowNode parent { get; internal set; }
    }

    public class ValueInput : Port
    {
        internal BinderConnection connection;
        public object serializedValue { get; set; }
        public bool isConnected => connection != null;
        public BinderConnection GetFirstInputConnection() => connection;
    }

    public class BinderConnection
    {
        public Port sourcePort { get; private set; }
        public Port targetPort { get; private set; }

        /// <summary>Connects a node's port to a value input.</summary>
        public static BinderConnection Create(Port source, ValueInput target) =>
            target.connection = new BinderConnection { sourcePort = source, targetPort = target };
    }
}

namespace Expressive.Expressions
{
    public interface IExpression
    {
        object Evaluate(IDictionary<string, object> variables);
    }
}

namespace Expressive
{
    [Flags]
    public enum ExpressiveOptions { None = 0, IgnoreCase = 1 }

    public sealed class Context
    {
        internal readonly Dictionary<string, Func<IExpression[], IDictionary<string, object>, object>> functions;

        public Context(ExpressiveOptions options)
        {
            functions = new Dictionary<string, Func<IExpression[], IDictionary<string, object>, object>>(
                (options & ExpressiveOptions.IgnoreCase) != 0 ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        }

        /// <summary>
        /// The overwrite argument is ignored, so a name that is already registered is always
        /// replaced. Expressive throws in that case when overwrite is false.
        /// </summary>
        public void RegisterFunction(string functionName, Func<IExpression[], IDictionary<string, object>, object> function, bool overwrite) =>
            functions[functionName] = function;
    }

    /// <summary>Parsed on first use (ReferencedVariables or Evaluate); a text that does not parse, or calls a function the
    /// context lacks, throws there.</summary>
    public sealed class Expression
    {
        private readonly string text;
        private readonly Context context;
        private IExpression root;
        private string[] variables;

        public Expression(string expression, Context context)
        {
            text = expression;
            this.context = context;
        }

        public string[] ReferencedVariables { get { Parse(); return variables; } }

        public object Evaluate() => Evaluate(new Dictionary<string, object>());

        public object Evaluate(IDictionary<string, object> variables)
        {
            Parse();
            return root.Evaluate(variables);
        }

        private void Parse()
        {
            if (root != null) return;
            var parser = new Parser(text, context);
            root = parser.Parse();
            variables = parser.Variables.ToArray();
        }
    }

    internal sealed class Parser
    {
        private sealed class Node : IExpression
        {
            private readonly Func<IDictionary<string, object>, object> run;
            internal Node(Func<IDictionary<string, object>, object> run) { this.run = run; }
            public object Evaluate(IDictionary<string, object> variables) => run(variables);
        }

        private static readonly Regex Token = new Regex(@"\s*(\d+(?:\.\d+)?|'[^']*'|""[^""]*""|\[[^\]]*\]|[A-Za-z_]\w*|==|!=|<>|<=|>=|&&|\|\||\S)");
        // Binary operators, loosest first.
        private static readonly string[][] Levels =
        {
            new[] { "||", "or" }, new[] { "&&", "and" }, new[] { "==", "=", "!=", "<>", "<=", ">=", "<", ">" },
            new[] { "+", "-" }, new[] { "*", "/", "%" },
        };
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly List<string> tokens = new List<string>();
        private readonly Context context;
        private int at;
        internal readonly List<string> Variables = new List<string>();

        internal Parser(string text, Context context)
        {
            this.context = context;
            foreach (Match m in Token.Matches(text ?? "")) if (m.Groups[1].Value.Length > 0) tokens.Add(m.Groups[1].Value);
        }

        internal IExpression Parse()
        {
            Node root = Binary(0);
            if (Peek != null) throw new FormatException("Unexpected '" + Peek + "'");
            return root;
        }

        private string Peek => at < tokens.Count ? tokens[at] : null;

        private bool Take(string token)
        {
            if (!string.Equals(Peek, token, StringComparison.OrdinalIgnoreCase)) return false;
            at++;
            return true;
        }

        private Node Binary(int level)
        {
            if (level == Levels.Length) return Unary();
            Node left = Binary(level + 1);
            while (Array.Find(Levels[level], o => string.Equals(o, Peek, StringComparison.OrdinalIgnoreCase)) is string op)
            {
                at++;
                Node l = left, r = Binary(level + 1);
                left = new Node(v => Apply(op.ToLowerInvariant(), l, r, v));
            }
            return left;
        }

        private Node Unary()
        {
            if (Take("-")) { Node n = Unary(); return new Node(v => -Number(n.Evaluate(v))); }
            if (Take("!") || Take("not")) { Node n = Unary(); return new Node(v => !Truth(n.Evaluate(v))); }
            return Primary();
        }

        private Node Primary()
        {
            string t = Peek ?? throw new FormatException("Unexpected end of expression");
            at++;
            if (t == "(")
            {
                Node inner = Binary(0);
                if (!Take(")")) throw new FormatException("Missing ')'");
                return inner;
            }
            if (char.IsDigit(t[0])) { double d = double.Parse(t, Inv); return new Node(v => d); }
            if (t[0] == '\'' || t[0] == '"') { string s = t.Substring(1, t.Length - 2); return new Node(v => s); }
            if (t[0] == '[')
            {
                string name = t.Substring(1, t.Length - 2);
                if (!Variables.Contains(name)) Variables.Add(name);
                return new Node(v => v != null && v.TryGetValue(name, out object o) ? o : null);
            }
            if (char.IsLetter(t[0]) || t[0] == '_')
            {
                if (Take("("))
                {
                    if (!context.functions.TryGetValue(t, out var function)) throw new FormatException("Unknown function '" + t + "'");
                    var args = new List<IExpression>();
                    if (!Take(")"))
                    {
                        do args.Add(Binary(0)); while (Take(","));
                        if (!Take(")")) throw new FormatException("Missing ')' after the arguments of " + t);
                    }
                    IExpression[] pars = args.ToArray();
                    return new Node(v => function(pars, v));
                }
                if (t.Equals("true", StringComparison.OrdinalIgnoreCase)) return new Node(v => true);
                if (t.Equals("false", StringComparison.OrdinalIgnoreCase)) return new Node(v => false);
                if (t.Equals("null", StringComparison.OrdinalIgnoreCase)) return new Node(v => null);
            }
            throw new FormatException("Unexpected '" + t + "'");
        }

        private static object Apply(string op, Node l, Node r, IDictionary<string, object> v)
        {
            if (op == "||" || op == "or") return Truth(l.Evaluate(v)) || Truth(r.Evaluate(v));
            if (op == "&&" || op == "and") return Truth(l.Evaluate(v)) && Truth(r.Evaluate(v));
            object a = l.Evaluate(v), b = r.Evaluate(v);
            if (op == "+" && (a is string || b is string)) return Convert.ToString(a, Inv) + Convert.ToString(b, Inv);
            if (op == "==" || op == "=" || op == "!=" || op == "<>")
            {
                bool same = IsNumber(a) && IsNumber(b) ? Number(a) == Number(b) : Equals(a, b);
                return op == "==" || op == "=" ? same : !same;
            }
            double x = Number(a), y = Number(b);
            switch (op)
            {
                case "<": return x < y;
                case ">": return x > y;
                case "<=": return x <= y;
                case ">=": return x >= y;
                case "+": return x + y;
                case "-": return x - y;
                case "*": return x * y;
                case "/": return x / y;
                default: return x % y;
            }
        }

        private static bool IsNumber(object o) => o is IConvertible && !(o is string);
        private static double Number(object o) => o is bool b ? (b ? 1 : 0) : Convert.ToDouble(o, Inv);
        private static bool Truth(object o) => o is bool b ? b : o is string s ? s.Length > 0 : o != null && Number(o) != 0;
    }
}

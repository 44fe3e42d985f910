// Stand-in for the SMath host: not the host, only the types and members that the plug-in, the
// example and the tests use. Terms are in postfix order; Preprocessing and Calculate do the work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SMath.Manager
{
    /// <summary>
    /// Terms are postfix arrays that Parse builds and Fold reduces by taking each term's ChildCount
    /// values off a list stack and pushing the result. Store keys definitions by name and child
    /// count, and Expand copies a body with each parameter operand replaced by the matching
    /// argument's terms. Preprocessing inlines worksheet function calls recursively, while
    /// Calculate folds terms to values: numeric literals, operators, el (one-based row, first
    /// column), mat (row-major elements, then rows and columns), and otherwise a definition whose
    /// arguments are turned back into terms. Operate does scalar arithmetic, with unary minus as
    /// times -1, and maps matrix operands element by element.
    /// </summary>
    public enum TermType { Operand, Operator, Function }

    public enum ArgumentSections { CollapsedPlaceholder, InfSigned, Unsigned }

    public enum FunctionSections { None }

    public static class GlobalParams
    {
        public static string CurLang3Letter = "ENG";
    }

    public static class Functions
    {
        public const string El = "el";
    }

    public class Term
    {
        public string Text { get; }
        public TermType Type { get; }
        public int ChildCount { get; }

        public Term(string text, TermType type, int childCount)
        {
            Text = text;
            Type = type;
            ChildCount = childCount;
        }

        public override bool Equals(object obj) => obj is Term other && other.Text == Text && other.Type == Type && other.ChildCount == ChildCount;

        public override int GetHashCode() => HashCode.Combine(Text, Type, ChildCount);

        /// <summary>
        /// Reads space-separated postfix text, the stand-in's worksheet input: "name(k)" has k children
        /// (an operator for + - * / ^, else a function), a lone + - * / ^ is an operator with two,
        /// any other word an operand.
        /// </summary>
        public static Term[] Parse(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word =>
        {
            int open = word.IndexOf('(');
            string name = open < 0 ? word : word[..open];
            bool isOperator = name.Length == 1 && "+-*/^".Contains(name);
            int children = open < 0 ? (isOperator ? 2 : 0) : int.Parse(word[(open + 1)..^1]);
            return new Term(name, isOperator ? TermType.Operator : open < 0 ? TermType.Operand : TermType.Function, children);
        }).ToArray();

        /// <summary>
        /// Folds postfix terms: each term is applied to the values of its children; returns what is
        /// left, first to last.
        /// </summary>
        internal static List<T> Fold<T>(Term[] terms, Func<Term, T[], T> apply)
        {
            var stack = new List<T>();
            foreach (Term term in terms)
            {
                T[] children = stack.GetRange(stack.Count - term.ChildCount, term.ChildCount).ToArray();
                stack.RemoveRange(stack.Count - term.ChildCount, term.ChildCount);
                stack.Add(apply(term, children));
            }
            return stack;
        }
    }

    public class ArgumentInfo
    {
        // The stand-in shows no argument help, so the section is not kept.
        public ArgumentInfo(ArgumentSections section)
        {
        }
    }

    public class TermInfo
    {
        public string Text { get; }
        public string Description { get; }
        public ArgumentInfo[] Arguments { get; }

        public TermInfo(string text, TermType type, string description, FunctionSections sections, bool flag, ArgumentInfo[] arguments)
        {
            Text = text;
            Description = description;
            Arguments = arguments;
        }
    }

    /// <summary>
    /// The worksheet's definitions, by name and child count: a variable has none, a function one
    /// per parameter.
    /// </summary>
    public class ActionContext
    {
        protected readonly Dictionary<(string, int), (Term[] Left, Term[] Right)> definitions = new();

        /// <summary>
        /// The body defined for term, its parameters replaced by args; null when there is none.
        /// </summary>
        internal Term[] Expand(Term term, Term[][] args)
        {
            if (!definitions.TryGetValue((term.Text, term.ChildCount), out var definition))
            {
                return null;
            }
            return definition.Right.SelectMany(body =>
            {
                int i = body.Type == TermType.Operand ? Array.FindIndex(definition.Left, 0, args.Length, p => p.Text == body.Text) : -1;
                return i < 0 ? new[] { body } : args[i];
            }).ToArray();
        }
    }
}

namespace SMath.Math
{
    using SMath.Manager;

    public class Store : ActionContext
    {
        /// <summary>
        /// left is [name] for a variable or [p1, ..., pk, name(k)] for a function.
        /// </summary>
        public void AddDefinition(Term[] left, Term[] right)
        {
            definitions[(left[^1].Text, left[^1].ChildCount)] = (left, right);
        }
    }

    public static class Decision
    {
        /// <summary>
        /// Replaces each call of a worksheet function by its body, written in the call's argument terms.
        /// </summary>
        public static Term[] Preprocessing(Term[] terms, ref Store store)
        {
            Store context = store;
            return Term.Fold<Term[]>(terms, (term, args) =>
            {
                Term[] body = term.Type == TermType.Function ? context.Expand(term, args) : null;
                return body != null ? Preprocessing(body, ref context) : args.SelectMany(a => a).Append(term).ToArray();
            }).SelectMany(a => a).ToArray();
        }
    }
}

namespace SMath.Math.Numeric
{
    using SMath.Manager;

    public abstract class BaseEntry
    {
        public abstract Term[] ToTerms();

        public abstract double ToDouble();
    }

    public class TDouble : BaseEntry
    {
        public readonly double value;

        public TDouble(double value)
        {
            this.value = value;
        }

        public override Term[] ToTerms() => new[] { new Term(value.ToString("R", CultureInfo.InvariantCulture), TermType.Operand, 0) };

        public override double ToDouble() => value;
    }

    public class TMatrix : BaseEntry
    {
        public TNumber[,] unit;

        public TMatrix(TNumber[,] unit)
        {
            this.unit = unit;
        }

        public override Term[] ToTerms()
        {
            int rows = unit.GetLength(0), cols = unit.GetLength(1);
            return unit.Cast<TNumber>().SelectMany(e => e.obj.ToTerms())
                .Concat(new TNumber(rows, 1.0).obj.ToTerms()).Concat(new TNumber(cols, 1.0).obj.ToTerms())
                .Append(new Term("mat", TermType.Function, rows * cols + 2)).ToArray();
        }

        public override double ToDouble() => throw new InvalidCastException("a matrix is not a number");
    }

    public class TNumber
    {
        public BaseEntry obj;

        /// <summary>
        /// Units are not modelled: the plug-in passes 1.0, no units.
        /// </summary>
        public TNumber(double value, double units)
        {
            obj = new TDouble(value);
        }

        public TNumber(BaseEntry obj)
        {
            this.obj = obj;
        }

        public static explicit operator TMatrix(TNumber number) => (TMatrix)number.obj;
    }

    public static class Expression
    {
        public static TNumber Calculate(Term[] terms, ActionContext context) => Term.Fold<TNumber>(terms, (term, args) =>
        {
            if (term.Type == TermType.Operand && double.TryParse(term.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                return new TNumber(value, 1.0);
            }
            if (term.Type == TermType.Operator)
            {
                return Operate(term.Text, args);
            }
            if (term.Text == Functions.El && args.Length == 2)
            {
                return ((TMatrix)args[0]).unit[(int)args[1].obj.ToDouble() - 1, 0];
            }
            if (term.Text == "mat")
            {
                int rows = (int)args[^2].obj.ToDouble(), cols = (int)args[^1].obj.ToDouble();
                var unit = new TNumber[rows, cols];
                for (int i = 0; i < rows * cols; i++)
                {
                    unit[i / cols, i % cols] = args[i];
                }
                return new TNumber(new TMatrix(unit));
            }
            Term[] body = context.Expand(term, args.Select(a => a.obj.ToTerms()).ToArray()) ?? throw new ArgumentException("undefined: " + term.Text);
            return Calculate(body, context);
        }).Single();

        static TNumber Operate(string op, TNumber[] args)
        {
            if (args.Length == 1 && op == "-")
            {
                return Operate("*", new[] { new TNumber(-1.0, 1.0), args[0] });
            }
            BaseEntry left = args[0].obj, right = args[1].obj;
            if (left is TDouble a && right is TDouble b)
            {
                return new TNumber(op switch
                {
                    "+" => a.value + b.value,
                    "-" => a.value - b.value,
                    "*" => a.value * b.value,
                    "/" => a.value / b.value,
                    "^" => System.Math.Pow(a.value, b.value),
                    _ => throw new InvalidOperationException("no operator " + op),
                }, 1.0);
            }
            TNumber[,] l = (left as TMatrix)?.unit, r = (right as TMatrix)?.unit, shape = l ?? r;
            bool valid = l != null && r != null
                ? (op == "+" || op == "-") && l.GetLength(0) == r.GetLength(0) && l.GetLength(1) == r.GetLength(1)
                : op == "*" || (op == "/" && l != null);
            if (!valid)
            {
                throw new InvalidOperationException("no " + op + " for these operands");
            }
            var unit = new TNumber[shape.GetLength(0), shape.GetLength(1)];
            for (int i = 0; i < unit.GetLength(0); i++)
            {
                for (int j = 0; j < unit.GetLength(1); j++)
                {
                    unit[i, j] = Operate(op, new[] { l?[i, j] ?? args[0], r?[i, j] ?? args[1] });
                }
            }
            return new TNumber(new TMatrix(unit));
        }
    }
}

// The host's part: registers the plug-in, then solves D(t, x) = [x el 2; -x el 1], x0 = [0; 1]
// (x1 = sin t, x2 = cos t) on [0, 2] in ten steps with each of its functions.
using System;
using System.Linq;
using IntelODESolverLibrary;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

Plugin.Initialize();
var store = new Store();
store.AddDefinition(Term.Parse("t x D(2)"), Term.Parse("x 2 el(2) x 1 el(2) -(1) 2 1 mat(4)"));
store.AddDefinition(Term.Parse("x0"), Term.Parse("0 1 2 1 mat(4)"));
Term[][] call = new[] { "t x D(2)", "x0", "0", "2", "10" }.Select(Term.Parse).ToArray();
foreach (TermInfo info in Plugin.TermsHandled)
{
    Console.WriteLine($"{info.Text} ({info.Arguments.Length} arguments): {info.Description}");
    Term[] result = null;
    Plugin.ExpressionEvaluation(new Term(info.Text, TermType.Function, 5), call, ref store, ref result);
    TNumber[,] rows = ((TMatrix)Expression.Calculate(result, store)).unit;
    for (int i = 0; i < rows.GetLength(0); i++)
    {
        Console.WriteLine(string.Join("  ", Enumerable.Range(0, rows.GetLength(1)).Select(j => rows[i, j].obj.ToDouble().ToString("F6"))));
    }
}

/*
 * Drives the plug-in the way a worksheet would: each test defines D and x0 in a fresh Store, calls
 * ExpressionEvaluation with a five-argument function term, evaluates the returned expression in
 * that store and turns the matrix into doubles. The results are checked against closed-form
 * solutions to within 1e-5, with column 0 as time and one column per state component.
 */
using System;
using System.Linq;
using IntelODESolverLibrary;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

// One class: the plug-in's function list and SolveContext are static, and xunit runs classes in parallel.
public class PluginTests
{
    public PluginTests()
    {
        // xunit builds a new instance for each test, so the function list is registered again
        // before every test.
        Plugin.Initialize();
    }

    // NAME(D(t, x), x0, t0, t1, N), with D's body and x0 in postfix text, as a worksheet would call it.
    private static double[,] Solve(string name, string body, string x0, string t0, string t1, int steps)
    {
        var store = new Store();
        store.AddDefinition(Term.Parse("t x D(2)"), Term.Parse(body));
        store.AddDefinition(Term.Parse("x0"), Term.Parse(x0));
        // D is passed as its call text and x0 by name, so both must be defined in this store.
        Term[][] args = new[] { "t x D(2)", "x0", t0, t1, steps.ToString() }.Select(Term.Parse).ToArray();
        Term[] result = null;
        Assert.True(Plugin.ExpressionEvaluation(new Term(name, TermType.Function, 5), args, ref store, ref result));
        // The plug-in's result is an expression, not numbers; it is calculated in the same store,
        // where D and x0 are defined.
        TNumber[,] unit = ((TMatrix)Expression.Calculate(result, store)).unit;
        var rows = new double[unit.GetLength(0), unit.GetLength(1)];
        for (int i = 0; i < rows.GetLength(0); i++)
        {
            for (int j = 0; j < rows.GetLength(1); j++)
            {
                rows[i, j] = unit[i, j].obj.ToDouble();
            }
        }
        return rows;
    }

    private static void AssertSolution(double[,] rows, params Func<double, double>[] exact)
    {
        // Column 0 holds time, so the width is one more than the number of exact functions.
        Assert.Equal(exact.Length + 1, rows.GetLength(1));
        for (int i = 0; i < rows.GetLength(0); i++)
        {
            for (int j = 0; j < exact.Length; j++)
            {
                Assert.Equal(exact[j](rows[i, 0]), rows[i, j + 1], 1e-5);
            }
        }
    }

    [Fact]
    public void InitializeRegistersTheFiveFunctions()
    {
        Assert.Equal(new[] { "mk52lfa", "mk52lfn", "rkm9mka", "rkm9mkn", "rkm9st" }, Plugin.TermsHandled.Select(info => info.Text).OrderBy(text => text));
        Assert.All(Plugin.TermsHandled, info =>
        {
            Assert.NotEmpty(info.Description);
            Assert.Equal(5, info.Arguments.Length);
        });
    }

    [Theory]
    [InlineData("rkm9st", TermType.Operand, 0)]
    [InlineData("sin", TermType.Function, 1)]
    public void OtherTermsAreLeftToOtherHandlers(string text, TermType type, int children)
    {
        var term = new Term(text, type, children);
        var store = new Store();
        Term[] expression = null;
        TNumber number = null;
        // Returning false leaves the term to other handlers: an operand named like a solver, or a
        // function the plug-in does not own.
        Assert.False(Plugin.ExpressionEvaluation(term, new Term[children][], ref store, ref expression));
        Assert.False(Plugin.NumericEvaluation(term, new TNumber[children], ref number));
    }

    [Fact]
    public void Rkm9stGivesTimeAndStateRowByRow()
    {
        double[,] rows = Solve("rkm9st", "x 2 el(2) x 1 el(2) -(1) 2 1 mat(4)", "0 1 2 1 mat(4)", "0", "2", 10);
        // Ten steps give eleven rows, because the starting point is included.
        Assert.Equal(11, rows.GetLength(0));
        Assert.Equal(new[] { 0.0, 0.0, 1.0 }, new[] { rows[0, 0], rows[0, 1], rows[0, 2] });
        for (int i = 0; i <= 10; i++)
        {
            // The step is (2 - 0) / 10 = 0.2.
            Assert.Equal(0.2 * i, rows[i, 0], 1e-12);
        }
        AssertSolution(rows, Math.Sin, Math.Cos);
    }

    [Fact]
    public void Rkm9mknSolvesASystemWrittenInTheWholeState()
    {
        // D = -0.5x with x0 = [1; 2] decays both components at the same rate.
        AssertSolution(Solve("rkm9mkn", "x -0.5 *", "1 2 2 1 mat(4)", "0", "2", 4), t => Math.Exp(-t / 2), t => 2 * Math.Exp(-t / 2));
    }

    [Fact]
    public void Mk52lfnSolvesASystemOfTime()
    {
        // dx/dt = t with x(1) = 1 integrates to 1 + (t² - 1) / 2.
        AssertSolution(Solve("mk52lfn", "t 1 1 mat(3)", "1 1 1 mat(3)", "1", "3", 4), t => 1 + (t * t - 1) / 2);
    }

    [Fact]
    public void Mk52lfaSolvesAStiffSystem()
    {
        // dx/dt = -1000(x - t) quickly settles onto t - 0.001.
        AssertSolution(Solve("mk52lfa", "-1000 x 1 el(2) t - * 1 1 mat(3)", "0 1 1 mat(3)", "0", "1", 5), t => t - 0.001 + 0.001 * Math.Exp(-1000 * t));
    }

    [Fact]
    public void Rkm9mkaSolvesANonlinearSystem()
    {
        // dx/dt = -x² with x(1) = 1 gives 1 / (1 + t).
        AssertSolution(Solve("rkm9mka", "x 1 el(2) 2 ^ -(1) 1 1 mat(3)", "1 1 1 mat(3)", "0", "3", 6), t => 1 / (1 + t));
    }

    [Fact]
    public void AnIndexOutsideTheStateThrows()
    {
        // D reads element 3 of a two-element state.
        Assert.Throws<IndexOutOfRangeException>(() => Solve("mk52lfn", "x 3 el(2) x 1 el(2) 2 1 mat(4)", "1 2 2 1 mat(4)", "0", "1", 1));
    }

    [Fact]
    public void ASolutionThatBlowsUpEndsInTheRoutinesError()
    {
        // dx/dt = x² from 1 gives 1 / (1 - t), which blows up at t = 1, inside [0, 2].
        var error = Assert.Throws<InvalidOperationException>(() => Solve("rkm9st", "x 1 el(2) 2 ^ 1 1 mat(3)", "1 1 1 mat(3)", "0", "2", 2));
        Assert.Contains("dodesol_rkm9st", error.Message);
        Assert.Contains("ierr = 1", error.Message);
    }
}

// Stand-in for the Kitana host's analysis: the results an analyzer declares and reports for a channel.
using System.Collections;
using System.Globalization;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;

namespace DortaTor.Desktop.Kitana.Analysis.AnalyzerResults;

/// <summary>Declares one result an analyzer reports, with its value type, unit and number format.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public class ResultAttribute : Attribute
{
    public ResultAttribute(string name, Type type, Unit unit, NumberFormats format)
    {
        Name = name;
        Unit = unit;
        Format = format;
    }

    public string Name { get; }
    public Unit Unit { get; }
    public NumberFormats Format { get; }
}

/// <summary>One result of an analyzer; Value stays null until the analyzer sets it.</summary>
public class AnalyzerResult
{
    public AnalyzerResult(string name, Unit unit, NumberFormats format)
    {
        Name = name;
        Unit = unit;
        Format = format;
    }

    public string Name { get; }
    public Unit Unit { get; }
    public NumberFormats Format { get; }
    public object? Value { get; set; }

    public override string ToString()
    {
        var text = Value switch
        {
            null => "-",
            double d when Format == NumberFormats.OscilloscopeVoltage => d.ToString("0.000000", CultureInfo.InvariantCulture),
            double d => d.ToString("G5", CultureInfo.InvariantCulture),
            var v => Convert.ToString(v, CultureInfo.InvariantCulture),
        };
        return Unit == Unit.None ? $"{Name} = {text}" : $"{Name} = {text} {Unit}";
    }
}

/// <summary>The results of one analyzer for one channel, in declaration order.</summary>
public class AnalyzerResultCollection : IEnumerable<AnalyzerResult>
{
    private readonly List<AnalyzerResult> results;

    public AnalyzerResultCollection(IEnumerable<ResultAttribute> declared)
    {
        results = declared.Select(r => new AnalyzerResult(r.Name, r.Unit, r.Format)).ToList();
    }

    public AnalyzerResult? this[string name] => results.FirstOrDefault(r => r.Name == name);

    /// <summary>Sets a result; one not declared is added without a unit.</summary>
    public void Set(string name, object? value)
    {
        var result = this[name];
        if (result == null)
        {
            result = new AnalyzerResult(name, Unit.None, NumberFormats.Auto5);
            results.Add(result);
        }
        result.Value = value;
    }

    public IEnumerator<AnalyzerResult> GetEnumerator() => results.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

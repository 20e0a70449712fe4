using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DortaTor.DiagramViewer.Attribute;
using DortaTor.Desktop.Kitana.Parameter;
using ReactiveUI;

namespace DortaTor.EvalStudioDiagramViewer.Binding
{
    /// <summary>
    /// Provides <see cref="IAttributeBinder"/> implementation that binds an
    /// <see cref="ElementAttribute"/> from the diagram element to an
    /// EvalStudio <see cref="IParameter"/>.
    /// </summary>
    public class ParameterAttributeBinder : IAttributeBinder
    {
        private readonly Dictionary<string, IParameter> _parameters;
    
        /// <summary>
        /// Creates the binder with all available parameter keys and their <see cref="IParameter"/> instances.
        /// </summary>
        /// <param name="parameters">
        /// Collection of parameter keys and their corresponding <see cref="IParameter"/> instances.
        /// </param>
        public ParameterAttributeBinder(Dictionary<string, IParameter> parameters)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// Attempts to create a two-way binding between an <see cref="ElementAttribute"/>
        /// and an EvalStudio <see cref="IParameter"/>.
        /// </summary>
        public IDisposable? TryBind(ElementAttribute attribute, string bindingSource, string bindingKey)
        {
            // Parameters are looked up by source and key joined with a dot. For example, source
            // "Dev" and key "Gain" give "Dev.Gain".
            string key = bindingSource + "." + bindingKey;
            if (!_parameters.TryGetValue(key, out var parameter))
            {
                return null; // no matching parameter => this binder does not handle it
            }

            // On initial bind, push the attribute's current value into the parameter (diagram → parameter)
            // if it parses and differs from the parameter's current value.
            var initialValue = ParseValue(attribute.Value, attribute, parameter);
            // Runs only when the attribute's text parses to a value that differs, so binding to a
            // parameter that already holds that value sends no write. The write is awaited
            // synchronously, so the parameter holds the diagram value before either subscription
            // starts; it runs off the calling (UI) thread, whose inner awaits could not resume there.
            if (initialValue is not null && !Equals(GetParameterValue(parameter), initialValue))
            {
                System.Threading.Tasks.Task.Run(() => TrySetParameterAsync(parameter, initialValue)).GetAwaiter().GetResult();
            }

            // Parameter → Diagram
            IDisposable subscription =
                ObserveParameterValue(parameter)
                    .Skip(1)
                    .Subscribe(val =>
                    {
                        // Write the formatted parameter value to attribute.Value
                        string formatted = val is null
                            ? ""
                            : attribute.Formatter?.Invoke(val) ?? val.ToString() ?? "";
                        // Writing only on a real change avoids raising WhenValueChanged again,
                        // which would start a round trip back into the parameter.
                        if (attribute.Value != formatted)
                        {
                            attribute.Value = formatted;
                        }
                    });

            // Diagram => Parameter
            IDisposable ownSubscription =
                attribute
                    .WhenValueChanged
                    .Skip(1)
                    .Select(val => Observable.FromAsync(async () =>
                    {
                        var parsed = ParseValue(val, attribute, parameter);
                        // A null result means the text did not parse. The edit is dropped and the
                        // parameter is left untouched.
                        if (parsed is not null && !Equals(GetParameterValue(parameter), parsed))
                        {
                            await TrySetParameterAsync(parameter, parsed).ConfigureAwait(false);
                        }
                    }))
                    .Concat()
                    .Subscribe();

            // Disposing the result stops both directions. The caller owns it, and a null return
            // means this binder does not handle the key.
            return new CompositeDisposable(ownSubscription, subscription);
        }

        /// <summary>
        /// Parses the string <paramref name="value"/> using the attribute's <see cref="ElementAttribute.Parser"/>.
        /// Falls back to type-guessed parsing if no custom parser is set,
        /// then maps the result to the appropriate parameter type.
        /// </summary>
        private static object? ParseValue(string value, ElementAttribute attribute, IParameter parameter)
        {
            // A custom parser takes precedence, and its result must match the parameter's value
            // type exactly. Otherwise TrySetParameterAsync matches no case and the value is
            // silently not written.
            if (attribute.Parser is not null)
            {
                return attribute.Parser(value);
            }

            // Fallback: try to convert based on the parameter's current software value type
            return TryParseForParameter(value, parameter);
        }

        /// <summary>
        /// Guesses the correct typed value for a parameter by attempting to parse the
        /// <paramref name="value"/> to match the parameter's existing software value type.
        /// </summary>
        private static object? TryParseForParameter(string value, IParameter parameter)
        {
            // Integer types use the current culture, while float, double and decimal use invariant
            // culture, so "1.5" always parses regardless of locale. Out-of-range text, such as
            // "300" for a byte, yields null.
            return parameter switch
            {
                IParameter<bool>    => bool.TryParse(value, out var b)     ? (object)b : null,
                IParameter<byte>    => byte.TryParse(value, out var u8)    ? (object)u8 : null,
                IParameter<sbyte>   => sbyte.TryParse(value, out var i8)   ? (object)i8 : null,
                IParameter<short>   => short.TryParse(value, out var i16)  ? (object)i16 : null,
                IParameter<ushort>  => ushort.TryParse(value, out var u16) ? (object)u16 : null,
                IParameter<int>     => int.TryParse(value, out var i32)    ? (object)i32 : null,
                IParameter<uint>    => uint.TryParse(value, out var u32)   ? (object)u32 : null,
                IParameter<long>    => long.TryParse(value, out var i64)   ? (object)i64 : null,
                IParameter<ulong>   => ulong.TryParse(value, out var u64)  ? (object)u64 : null,
                IParameter<float>   => float.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var f32) ? (object)f32 : null,
                IParameter<double>  => double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var f64) ? (object)f64 : null,
                IParameter<decimal> => decimal.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var d)   ? (object)d : null,
                // String parameter gets the raw string value directly
                IParameter<string>  => (object?)value,
                _                   => null
            };
        }

        /// <summary>
        /// Extracts the current software value from the given parameter using pattern matching
        /// against all supported typed parameter interfaces.
        /// </summary>
        private static object? GetParameterValue(IParameter parameter)
        {
            // Parameter types outside this list read as null, so Equals against a parsed value is
            // false and a write is always attempted.
            return parameter switch
            {
                IParameter<bool>    p => p.SoftwareValue,
                IParameter<byte>    p => p.SoftwareValue,
                IParameter<sbyte>   p => p.SoftwareValue,
                IParameter<short>   p => p.SoftwareValue,
                IParameter<ushort>  p => p.SoftwareValue,
                IParameter<int>     p => p.SoftwareValue,
                IParameter<uint>    p => p.SoftwareValue,
                IParameter<long>    p => p.SoftwareValue,
                IParameter<ulong>   p => p.SoftwareValue,
                IParameter<float>   p => p.SoftwareValue,
                IParameter<double>  p => p.SoftwareValue,
                IParameter<decimal> p => p.SoftwareValue,
                IParameter<string>  p => p.SoftwareValue,
                _                     => null
            };
        }
        
        /// <summary>
        /// Returns an observable that emits the current software value of the given
        /// parameter whenever it changes, using pattern matching against all supported types.
        /// </summary>
        private static IObservable<object?> ObserveParameterValue(IParameter parameter)
        {
            return parameter switch
            {
                IParameter<bool>    p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<byte>    p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<sbyte>   p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<short>   p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<ushort>  p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<int>     p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<uint>    p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<long>    p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<ulong>   p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<float>   p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<double>  p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<decimal> p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                IParameter<string>  p => p.WhenAnyValue(x => x.SoftwareValue).Select(v => (object?)v),
                _ => throw new InvalidOperationException($"Unsupported parameter type: {parameter.GetType()}")
            };
        }

        /// <summary>
        /// Casts the parameter to the correct <see cref="IParameter{Tvalue}"/> type based on the
        /// runtime type of <paramref name="value"/>, then calls <see cref="IParameter{Tvalue}.TrySetDataAsync(Tvalue)"/>.
        /// </summary>
        private static async System.Threading.Tasks.Task TrySetParameterAsync(IParameter parameter, object value)
        {
            // The value's runtime type must match the parameter's type argument exactly. An int
            // value for an IParameter<long>, for example, matches no case and nothing is written.
            switch (parameter)
            {
                case IParameter<bool> p when value is bool b:
                    await p.TrySetDataAsync(b);
                    break;

                case IParameter<byte> p when value is byte u8:
                    await p.TrySetDataAsync(u8);
                    break;

                case IParameter<sbyte> p when value is sbyte i8:
                    await p.TrySetDataAsync(i8);
                    break;

                case IParameter<short> p when value is short i16:
                    await p.TrySetDataAsync(i16);
                    break;

                case IParameter<ushort> p when value is ushort u16:
                    await p.TrySetDataAsync(u16);
                    break;

                case IParameter<int> p when value is int i32:
                    await p.TrySetDataAsync(i32);
                    break;

                case IParameter<uint> p when value is uint u32:
                    await p.TrySetDataAsync(u32);
                    break;

                case IParameter<long> p when value is long i64:
                    await p.TrySetDataAsync(i64);
                    break;

                case IParameter<ulong> p when value is ulong u64:
                    await p.TrySetDataAsync(u64);
                    break;

                case IParameter<float> p when value is float f32:
                    await p.TrySetDataAsync(f32);
                    break;

                case IParameter<double> p when value is double f64:
                    await p.TrySetDataAsync(f64);
                    break;

                case IParameter<decimal> p when value is decimal d:
                    await p.TrySetDataAsync(d);
                    break;

                case IParameter<string> p when value is string s:
                    await p.TrySetDataAsync(s);
                    break;
            }
        }
    }
}

/*
 * Extends the base waveform analysis with results in volts. After the base pass, it reads an IIO
 * channel's scale attribute as millivolts per code and turns it into volts per code. It then
 * computes min, max, average, peak-to-peak and RMS of the raw samples and stores each one scaled
 * to volts. It returns without voltage results if the channel is not an IIO source, has no scale
 * attribute, has an unparsable scale, or holds no samples.
 */
using System.Globalization;
using DortaTor.Desktop.Kitana.Analysis.AnalyzerResults;
using DortaTor.Desktop.Kitana.Analysis.Analyzers;
using DortaTor.Desktop.Kitana.Analysis.Extensions;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Analysis;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;

namespace EvalStudio.Plugins.ADAQ776X.Analyzers;

[Result("Max", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("Min", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("Range", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("Average", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("RMS", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("Max (V)", typeof(double), Unit.None, NumberFormats.OscilloscopeVoltage)]
[Result("Min (V)", typeof(double), Unit.None, NumberFormats.OscilloscopeVoltage)]
[Result("Peak to Peak (V)", typeof(double), Unit.None, NumberFormats.OscilloscopeVoltage)]
[Result("Average (V)", typeof(double), Unit.None, NumberFormats.OscilloscopeVoltage)]
[Result("RMS (V)", typeof(double), Unit.None, NumberFormats.OscilloscopeVoltage)]
public class ADAQ776XWaveformAnalyzer : WaveformAnalyzer
{
    public override string Title { get; set; } = "Waveform";

    public override void ProcessData(Channel channel)
    {
        base.ProcessData(channel);

        if (channel is not IIODataSource iioDataSource)
        {
            return;
        }

        // Takes the first attribute whose id ends in ".scale", ignoring case.
        AttributeParameter? scaleAttr = iioDataSource.Attributes.FirstOrDefault(a => a.UniqueId.EndsWith(".scale", StringComparison.OrdinalIgnoreCase));
        if (scaleAttr == null)
        {
            return;
        }

        // Blocks on the async read so the result is ready inside this synchronous override.
        string? scaleStr = scaleAttr.GetDataAsync().GetAwaiter().GetResult();
        // The invariant culture makes "0.5" parse the same on any system locale.
        if (!double.TryParse(scaleStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double scaleMilliVolts))
        {
            return;
        }

        // Example: a scale of 0.5 mV per code gives 0.0005 V, so a raw value of 2000 reads as 1 V.
        double scaleVolts = scaleMilliVolts / 1000;

        // Results go into the entry keyed by this analyzer's Title.
        var analyzedData = channel.AnalyzedData[Title];
        double[] data = channel.RawData;
        // Guards Min, Max and Average, which throw on an empty sequence.
        if (data.Length == 0)
        {
            return;
        }

        double minVal = data.Min();
        double maxVal = data.Max();
        double avgVal = data.Average();

        double sumSquares = 0;
        for (int i = 0; i < data.Length; ++i)
        {
            sumSquares += data[i] * data[i];
        }

        // RMS is the square root of the mean square; for samples 3 and -3 it is 3, while the
        // average is 0.
        double rmsVal = Math.Sqrt(sumSquares / data.Length);

        analyzedData.SetResultParameterIfFinite("Min (V)", minVal * scaleVolts);
        analyzedData.SetResultParameterIfFinite("Max (V)", maxVal * scaleVolts);
        analyzedData.SetResultParameterIfFinite("Average (V)", avgVal * scaleVolts);
        // Peak-to-peak is max minus min before scaling; codes 100 and -100 at 0.0005 V give 0.1 V.
        analyzedData.SetResultParameterIfFinite("Peak to Peak (V)", (maxVal - minVal) * scaleVolts);
        analyzedData.SetResultParameterIfFinite("RMS (V)", rmsVal * scaleVolts);
    }
}

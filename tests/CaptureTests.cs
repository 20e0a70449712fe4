using System.Reflection;
using Avalonia.Headless.XUnit;
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Common.Analysis;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Shared.FftAnalysis;
using EvalStudio.Plugins.ADAQ776X;
using EvalStudio.Plugins.ADAQ776X.Analyzers;
using Xunit;

namespace Tests;

/// <summary>Captures from the emulated boards (stubs/iio/boards) into the analysis channels and their analyzers.</summary>
public class CaptureTests
{
    /// <summary>Starts the host, finds the boards (COM7: the tiny board) and opens the system of the controller at <paramref name="uri"/>.</summary>
    private static async Task<ObjectNode> OpenAsync(string uri)
    {
        Rig.UseBoards();
        var controllers = await Rig.RefreshAsync<ADAQ776XPlugin>(new DevicesSettings.SerialPortDevice { PortName = "COM7", BaudRate = 230400 });
        return (await Rig.OpenSystemAsync(controllers.OfType<IIOController>().Single(c => c.Context!.Uri == uri))).Nodes.Single();
    }

    private static async Task<(ADAQ7769Device Board, AnalysisNode Analysis)> OpenAdaqAsync()
    {
        var board = (ADAQ7769Device)await OpenAsync("ip:127.0.0.1");
        return (board, board.Children.OfType<AnalysisNode>().Single());
    }

    private static double Result(AnalysisNode analysis, string analyzer, string name) =>
        (double)analysis.Results.Single(r => r.Analyzer.Title == analyzer).Values[name]!.Value!;

    [AvaloniaFact] // the board's le:s24/32>>8 tone of 4,000,000 codes, signed; a circular buffer is kept until the stop.
    public async Task Adaq7769CaptureFillsTheChannel_StopDisposesTheBuffer()
    {
        var (board, analysis) = await OpenAdaqAsync();
        ((IIOChannelDataProvider)analysis.DataProvider).CircularBuffer = true;
        await analysis.CaptureAsync();

        var raw = analysis.Channels.Single().RawData;
        Assert.Equal(1000, raw.Length);
        Assert.InRange(raw.Max(), 3_999_000, 4_001_000);
        Assert.InRange(raw.Min(), -4_001_000, -3_999_000);
        var block = typeof(IIODevice).GetProperty("CurrentBlock", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.NotNull(block.GetValue(board.Device));
        await analysis.StopCaptureAsync();
        Assert.Null(block.GetValue(board.Device));
    }

    [AvaloniaFact] // two 2-byte interleaved channels each get their own tone (12,000 codes at 50 Hz, 8,000 at 120 Hz).
    public async Task TinyBoardsTwoInterleavedChannelsEachGetTheirOwnSamples()
    {
        var device = (await OpenAsync("serial:COM7,230400")).Children.Single(c => c.Title == "tiny-adc");
        var analysis = device.Children.OfType<AnalysisNode>().Single();
        Assert.True(await ((IParameter<int>)analysis.Parameters.Single(p => p.UniqueId == "samplecountperchannel")).TrySetDataAsync(1000));
        await analysis.CaptureAsync();

        var ranges = analysis.Channels.Select(c => c.RawData.Max() - c.RawData.Min()).ToArray();
        Assert.InRange(ranges[0], 23_900, 24_100);
        Assert.InRange(ranges[1], 15_900, 16_100);

        // Asked in reverse order, the first with room for more samples than a capture holds: each still gets its own.
        var channels = analysis.Channels.ToArray();
        channels[0].SampleCount = 2000;
        await analysis.DataProvider.CaptureDataAsync(channels.Reverse());
        Assert.InRange(channels[0].RawData[..1000].Max() - channels[0].RawData[..1000].Min(), 23_900, 24_100);
        Assert.InRange(channels[1].RawData.Max() - channels[1].RawData.Min(), 15_900, 16_100);
    }

    [AvaloniaFact] // volts through voltage0.scale (0.000488281 mV/code): a 1.953 V amplitude.
    public async Task WaveformVoltsFollowTheChannelsScale()
    {
        var (_, analysis) = await OpenAdaqAsync();
        await analysis.CaptureAsync();

        Assert.InRange(Result(analysis, "Waveform", "Max (V)"), 1.952, 1.954);
        Assert.InRange(Result(analysis, "Waveform", "Min (V)"), -1.954, -1.952);
        Assert.InRange(Result(analysis, "Waveform", "RMS (V)"), 1.375, 1.385);
    }

    [AvaloniaFact] // the waveform analyzer's early returns: no scale attribute, a scale that is no number, no samples.
    public async Task WaveformHasNoVoltsWithoutAScaleANumberOrSamples()
    {
        var (board, analysis) = await OpenAdaqAsync();
        var analyzer = analysis.Analyzers.OfType<ADAQ776XWaveformAnalyzer>().Single();
        var noScale = new IIODataSource(board.Device!.Channels.Single(), new ParameterCollection("none")) { SampleCount = 2, HasSamples = true };
        noScale.Samples[0] = 100;
        analyzer.ProcessData(noScale);
        Assert.Equal(100.0, noScale.AnalyzedData["Waveform"]["Max"]!.Value);
        Assert.Null(noScale.AnalyzedData["Waveform"]["Max (V)"]!.Value);

        var channel = board.Channels.Single();
        analyzer.ProcessData(channel);
        Assert.Null(channel.AnalyzedData["Waveform"]["Max"]!.Value);
        Assert.Null(channel.AnalyzedData["Waveform"]["Max (V)"]!.Value);

        Assert.True(await channel.Attributes.Single(a => a.UniqueId == "voltage0.scale").TrySetDataAsync("n/a"));
        await analysis.CaptureAsync();
        Assert.InRange(Result(analysis, "Waveform", "Max"), 3_999_000, 4_001_000);
        Assert.Null(analysis.Results.Single(r => r.Analyzer.Title == "Waveform").Values["Max (V)"]!.Value);
    }

    [AvaloniaFact] // F1 is the board's 1000 Hz tone at the written sampling rate; an FFT Settings edit reaches the analyzer.
    public async Task FftF1IsTheTone_FftSettingsEditReachesTheAnalyzer()
    {
        var (board, analysis) = await OpenAdaqAsync();
        var rate = board.DeviceAttributes.Single(a => a.UniqueId == "sampling_frequency");
        await rate.SetDataAsync(DataLevel.Device, "64000");
        for (var i = 0; i < 200 && analysis.Channels.Single().SampleFrequencyHz != 64000; i++) await Task.Delay(10);
        await analysis.CaptureAsync();
        await rate.SetDataAsync(DataLevel.Device, "32000"); // the emulated board keeps it for the other tests
        Assert.InRange(Result(analysis, "CommonFFT", "F1 Frequency"), 999, 1001);

        var windowing = board.Children.OfType<FFTSettingsNode>().Single().ParameterCollections.Single(g => g.Name == "Windowing");
        Assert.True(await ((IParameter<WindowType>)windowing.Single(p => p.UniqueId == "window")).TrySetDataAsync(WindowType.Rectangular));
        Assert.Equal(WindowType.Rectangular, analysis.Analyzers.OfType<ADAQ776XFFTAnalyzer>().Single().Settings.Window);
    }

    private static readonly MethodInfo ConvertSamples = typeof(IIOChannelDataProvider).GetMethod("ConvertSamples", BindingFlags.NonPublic | BindingFlags.Static)!;

    [Theory] // ConvertSamples: one case per branch; the second sample of an interleaved pair (start = width, stride = 2 × width).
    [InlineData("0FF0", 1, false, 4, 0xFL, 0x8L, false, 15.0)] // 1 byte, shift and mask
    [InlineData("0000FFFF", 2, false, 0, 0xFFFFL, 0x8000L, true, -1.0)] // le:s16/16: sign bit set
    [InlineData("0000ABC0", 2, true, 4, 0xFFFL, 0x800L, false, 2748.0)] // be:u12/16>>4: unsigned keeps the top bit
    [InlineData("0000000000FEFFFF", 4, false, 8, 0xFFFFFFL, 0x800000L, true, -2.0)] // le:s24/32>>8
    [InlineData("000000007FFFFF00", 4, true, 8, 0xFFFFFFL, 0x800000L, true, 8388607.0)] // be:s24/32>>8: sign bit clear
    public void ConvertSamplesDecodesEachFormat(string hex, int width, bool bigEndian, int shift, long mask, long signBit, bool signed, double expected)
    {
        var dest = new double[1];
        ConvertSamples.Invoke(null, [Convert.FromHexString(hex), dest, width, 2 * width, width, bigEndian, shift, mask, signBit, signed, 1]);
        Assert.Equal(expected, dest[0]);
    }

    [Fact]
    public void ConvertSamplesRefusesAnUnsupportedWidth()
    {
        var e = Assert.Throws<TargetInvocationException>(() => ConvertSamples.Invoke(null, [new byte[6], new double[1], 0, 3, 3, false, 0, 0xFFFFFFL, 0x800000L, true, 1]));
        Assert.IsType<NotSupportedException>(e.InnerException);
    }
}

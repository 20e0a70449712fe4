// KitanaHost: does the Kitana host's part for the Hardware IIO and ADAQ776X plug-ins and no more. It creates the
// stand-in host services, starts Avalonia's headless platform (nodes are built on its UI thread), loads the two
// plug-ins and reads typed commands from standard input (`help` lists them), printing what the host's screens show.
// Settings file: first argument, else $KITANA_SETTINGS, else ./kitana-settings.json. Boards: $IIO_BOARDS.
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using DortaTor.Desktop.Kitana;
using DortaTor.Desktop.Kitana.Core.Plugin;
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Hardware.Photonics.Controller;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Common.Analysis;
using DortaTor.Desktop.Kitana.Plugin.Common.Configuration;
using DortaTor.Desktop.Kitana.Plugin.Common.Markdown;
using DortaTor.Desktop.Kitana.Plugin.Common.MemoryMap;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller.ControllerBoards;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.ControllerFinder;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;
using DortaTor.Desktop.Kitana.Settings.UI.CustomUserSettings;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.EvalStudioDiagramViewer.Plugin;
using EvalStudio.Plugins.ADAQ776X;
using Splat;
using static DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings.DevicesSettings;

// Builds a console host around Avalonia's headless platform. It picks the settings path, prepares
// the platform without an application lifetime, and posts a Host run onto the UI dispatcher. The
// main thread then pumps that dispatcher until the run ends. Host.RunAsync must run first because
// it sets the plug-in manager, hardware service and settings service that every command reads.
// After that, each typed line is split into words and dispatched. Nodes are addressed by dotted
// index paths that are recomputed from the open systems each time they are used.
var settingsPath = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("KITANA_SETTINGS") ?? "kitana-settings.json";
// SetupWithoutStarting prepares the headless platform without running an application lifetime, so
// the dispatcher loop at the end of the top-level code is what keeps the process alive.
AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithoutStarting();
var done = new CancellationTokenSource();
// The host runs as dispatcher work so that nodes are built on the UI thread. The finally block
// cancels done even when RunAsync throws, so MainLoop below returns, and a failure is printed as
// fatal rather than escaping the loop.
Dispatcher.UIThread.Post(async () =>
{
    try { await new KitanaHost.Host(settingsPath, Console.In, Console.Out).RunAsync(); }
    catch (Exception e) { Console.WriteLine($"fatal: {e}"); }
    finally { done.Cancel(); }
});
// Blocks the main thread, pumping posted dispatcher work, until done is cancelled when the posted
// host run completes.
Dispatcher.UIThread.MainLoop(done.Token);

namespace KitanaHost
{
    public class Host(string settingsPath, TextReader input, TextWriter o)
    {
        private const string Help = """
            commands (N: a number from `list`; PATH: a node path from `tree`, e.g. 0.2; PATH:P a parameter or button of
            that node, P its number or id; quote words with spaces: "First Fundamental"):
              help | settings | settings add serial PORT BAUD | settings add ethernet HOST | settings disable N
              settings clear | refresh | list | open N | action N NAME | tree [PATH] | set PATH:P VALUE | press PATH:P
              capture PATH | stop PATH | regs PATH [REGISTER [VALUE]] | doc PATH | run PATH HANDLER [ARG...] | unload | quit
            """;
        /// <summary>
        /// plugins, hardware and settings stay null until RunAsync assigns them, and every command
        /// method dereferences them.
        /// </summary>
        private PluginManager plugins;
        private IHardwareService hardware;
        private CustomUserSettingsService settings;

        /// <summary>
        /// Rebuilt on every access by flattening each open system's nodes in order, so root 0 is
        /// the first node of the first open system. Opening another system can shift the indexes,
        /// and the loops that read Roots repeatedly build a new list each time.
        /// </summary>
        private IReadOnlyList<ObjectNode> Roots => hardware.OpenSystems.SelectMany(s => s.Nodes).ToList();

        public async Task RunAsync()
        {
            // The logger is registered before HostServices.Register so the services and plug-ins
            // it sets up can resolve it. KITANA_LOG is parsed case-insensitively, so "debug"
            // works; an unset or unknown value falls back to Info.
            Locator.CurrentMutable.RegisterConstant<ILogger>(new ConsoleLog(o,
                Enum.TryParse<LogLevel>(Environment.GetEnvironmentVariable("KITANA_LOG"), true, out var level) ? level : LogLevel.Info));
            plugins = HostServices.Register(settingsPath, input, o);
            hardware = Locator.Current.GetService<IHardwareService>()!;
            settings = Locator.Current.GetService<CustomUserSettingsService>()!;
            // The plug-ins are loaded one after another in this order (IIO, ADAQ776X, tiny board);
            // `unload` later walks the loaded list in reverse.
            foreach (var plugin in new[] { await plugins.LoadAsync<HardwareIIOPlugin>(), await plugins.LoadAsync<ADAQ776XPlugin>(), await plugins.LoadAsync<TinyBoardPlugin>() })
                o.WriteLine($"loaded plugin {plugin.Metadata.Id} {plugin.Metadata.Version} ({plugin.Metadata.Name})");
            o.WriteLine($"tiny boards: {string.Join(", ", Locator.Current.GetServices<ITinyIIOControllerBoard>().Select(b => $"{b.GetType().Name} '{b.Carrier}' {b.VidPid}"))}");
            o.WriteLine($"settings tabs: {string.Join(", ", settings.GetCustomSettingsTabs().Select(t => t.Header))} (file {Path.GetFullPath(settingsPath)})");
            // With no arguments Settings only prints the IIO devices tab, so the current saved
            // devices are shown at startup.
            Settings([]);
            o.WriteLine("type `help` for the commands");
            while (true)
            {
                if (!Console.IsInputRedirected) o.Write("> ");
                // The blocking ReadLine runs on the thread pool so the UI thread keeps pumping
                // dispatcher work while waiting for input. A null line means end of input and ends
                // the loop.
                var line = await Task.Run(input.ReadLine);
                if (line is null) break;
                // Blank lines and lines starting with '#' are skipped, so a script piped in can
                // carry comments.
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;
                // With redirected input there is no prompt, so the line is echoed instead and the
                // output reads as a transcript.
                if (Console.IsInputRedirected) o.WriteLine($"> {line}");
                // A word is a run of non-space, non-quote characters and quoted spans; the quotes
                // are then dropped. For example, set 0:"First Fundamental" 3 gives set, 0:First
                // Fundamental and 3.
                var words = Regex.Matches(line, "(?:\"[^\"]*\"|[^\\s\"])+").Select(m => m.Value.Replace("\"", "")).ToArray();
                if (words[0] is "quit" or "exit") break;
                // A failing command only prints its exception type and message; the loop goes on
                // to the next line.
                try { await RunCommandAsync(words); }
                catch (Exception e) { o.WriteLine($"error: {e.GetType().Name}: {e.Message}"); }
            }
        }

        private async Task RunCommandAsync(string[] w)
        {
            // Arg throws an ArgumentException for a missing word, which RunAsync prints as an
            // error. The messages that later use w[1] or w[2] directly rely on Arg having checked
            // that the word exists.
            string Arg(int i) => i < w.Length ? w[i] : throw new ArgumentException($"`{w[0]}` needs more arguments; see `help`");
            switch (w[0])
            {
                case "help": o.WriteLine(Help); break;
                case "settings": Settings(w.Skip(1).ToArray()); break;
                case "refresh":
                    // The controller finder rescans for boards, then the refreshed controller list
                    // is printed.
                    await Locator.Current.GetService<IIOControllerFinder>()!.RefreshAsync();
                    List();
                    break;
                case "list": List(); break;
                case "open": await OpenAsync(Controller(Arg(1))); break;
                case "action":
                    // The tile action is matched by display text, ignoring case; a controller that
                    // does not provide tile actions fails the cast with an InvalidCastException.
                    var action = ((IProvidesCustomTileActions)Controller(Arg(1))).CustomTileActions
                        .FirstOrDefault(a => a.DisplayText.Equals(Arg(2), StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException($"controller {w[1]} has no tile action {w[2]}");
                    PrintStub(await action.ClickAsync());
                    PrintRoots();
                    break;
                case "tree":
                    // With a path, only that node's subtree is printed under that path; without
                    // one, each root is printed using its index as its path.
                    if (w.Length > 1) PrintNode(Node(w[1]), w[1], "");
                    else for (var i = 0; i < Roots.Count; i++) PrintNode(Roots[i], $"{i}", "");
                    if (Roots.Count == 0) o.WriteLine("no system is open; `open N`");
                    break;
                case "set":
                    var (node, parameter) = Parameter(Arg(1));
                    // Only parameters that implement IParameter<T> have a value type; the value is
                    // parsed as that T.
                    var type = ValueType(parameter) ?? throw new ArgumentException($"{Arg(1)} has no value to set");
                    var value = ParseValue(parameter, type, Arg(2));
                    // TrySetDataAsync lives on the generic IParameter<T>, so it is found on the
                    // interface closed over the parameter's type and invoked by reflection; a
                    // false result is printed as refused.
                    var set = await (Task<bool>)typeof(IParameter<>).MakeGenericType(type).GetMethod("TrySetDataAsync")!.Invoke(parameter, [value])!;
                    o.WriteLine($"{(set ? "set" : "refused")}: {Describe(parameter)}");
                    break;
                case "press":
                    var (_, button) = Parameter(Arg(1));
                    // Only a ButtonParameter can be pressed; the transaction stub its press
                    // returns is printed with its outcome.
                    PrintStub(await ((button as ButtonParameter) ?? throw new ArgumentException($"{w[1]} is not a button")).PressAsync());
                    break;
                case "capture":
                    var analysis = Node(Arg(1)) as AnalysisNode ?? throw new ArgumentException($"{w[1]} is not an analysis node");
                    // The channels are listed after the capture, so the sample counts shown are
                    // those the provider filled.
                    var results = await analysis.CaptureAsync();
                    foreach (var c in analysis.Channels) o.WriteLine($"channel {c}: {(c.HasSamples ? $"{c.RawData.Length} samples at {c.SampleFrequencyHz} Hz" : "no samples")}");
                    foreach (var r in results) o.WriteLine($"  {r.Channel} {r.Analyzer.Title}: {string.Join("; ", r.Values)}");
                    break;
                case "stop": await ((Node(Arg(1)) as AnalysisNode) ?? throw new ArgumentException($"{w[1]} is not an analysis node")).StopCaptureAsync(); o.WriteLine("stopped"); break;
                case "regs":
                    var map = Node(Arg(1)) as MemoryMapNode ?? throw new ArgumentException($"{w[1]} is not a memory map node");
                    // Without a register word, every register is selected. Otherwise a register
                    // matches by name, ignoring case, or by an address string equal to the word
                    // exactly.
                    var registers = map.Registers.Where(r => w.Length < 3 || r.Name.Equals(w[2], StringComparison.OrdinalIgnoreCase) || r.Address == w[2]).ToArray();
                    // With a value, that same value is written to every selected register. The
                    // readback below always follows, so the printed values are what the device
                    // reports after the write.
                    if (w.Length > 3) await map.Controller!.WriteRegistersAsync(registers, [.. registers.Select(_ => ParseNumber(w[3]))]);
                    var values = await map.Controller!.ReadRegistersAsync(registers);
                    for (var r = 0; r < registers.Length; r++) o.WriteLine($"  {registers[r].Name} @{registers[r].Address} = 0x{values[r]:X}");
                    break;
                case "doc":
                    var doc = Node(Arg(1)) as MarkdownNode ?? throw new ArgumentException($"{w[1]} is not a documentation node");
                    o.WriteLine($"{doc.FilePath}:\n{doc.Content}");
                    break;
                case "run":
                    // The host's transaction runner: a plug-in's protocol handler run for a node, its parameters typed in.
                    var handlerType = plugins.Plugins.SelectMany(p => p.Metadata.Assembly.GetTypes())
                        .FirstOrDefault(t => t.Name == Arg(2) && !t.IsAbstract && typeof(IContextTransaction).IsAssignableFrom(t))
                        ?? throw new ArgumentException($"no protocol handler {w[2]}");
                    var handler = (IContextTransaction)Activator.CreateInstance(handlerType)!;
                    handler.Context = Node(Arg(1));
                    // The parameters type is the first generic argument of the handler's direct
                    // base type. Its constructor is picked by the count of words after HANDLER;
                    // for example, run 0.2 H 5 1.5 picks a two-argument constructor and converts
                    // "5" and "1.5" to its parameter types with invariant-culture converters.
                    var parametersType = handlerType.BaseType!.GetGenericArguments()[0];
                    var ctor = parametersType.GetConstructors().First(c => c.GetParameters().Length == w.Length - 3);
                    var arguments = ctor.GetParameters().Select((p, i) => TypeDescriptor.GetConverter(p.ParameterType).ConvertFromInvariantString(w[i + 3])).ToArray();
                    // A handler taking NoParameters gets null instead of a constructed parameters
                    // object.
                    var handlerStub = ((ITransaction)handler).Execute(parametersType == typeof(NoParameters) ? null : (ITransactionParameters)ctor.Invoke(arguments));
                    // The stub is awaited first so the printed outcome and result are final.
                    await handlerStub;
                    PrintStub(handlerStub);
                    break;
                case "unload":
                    // Plug-ins are unloaded in reverse load order. Afterwards the IIO devices tab
                    // is gone, so `settings` throws its "plugin unloaded?" error.
                    foreach (var plugin in plugins.Plugins.Reverse()) { plugins.Unload(plugin); o.WriteLine($"unloaded plugin {plugin.Metadata.Id}"); }
                    o.WriteLine($"settings tabs: {settings.GetCustomSettingsTabs().Count()}");
                    break;
                default: o.WriteLine($"unknown command {w[0]}; `help` lists them"); break;
            }
        }

        // The "Additional IIO Devices" tab: saved through its WriteTo, read back through its ReadFrom.
        private void Settings(string[] w)
        {
            // Single() requires the tab to hold exactly one serial and exactly one ethernet device
            // list parameter; otherwise it throws.
            var tab = settings.GetCustomSettingsTabs().FirstOrDefault(t => t.Header == HardwareIIOPlugin.IIODevicesSettingsHeader)
                ?? throw new InvalidOperationException($"no settings tab {HardwareIIOPlugin.IIODevicesSettingsHeader} (plugin unloaded?)");
            var serial = tab.Items.OfType<SerialPortDevicesSettingsParameter>().Single();
            var ethernet = tab.Items.OfType<EthernetDevicesSettingsParameter>().Single();
            if (w.Length > 0)
            {
                switch (w)
                {
                    // The baud rate is parsed with the invariant culture; a non-numeric value
                    // throws a FormatException before anything is added or saved.
                    case ["add", "serial", var port, var baud]: serial.Devices.Add(new SerialPortDevice { PortName = port, BaudRate = int.Parse(baud, CultureInfo.InvariantCulture) }); break;
                    case ["add", "ethernet", var host]: ethernet.Devices.Add(new EthernetDevice { Host = host }); break;
                    // N follows the numbering printed below, with serial devices first and
                    // ethernet after. With two serial devices, N = 3 disables ethernet device 1.
                    case ["disable", var n]:
                        var i = int.Parse(n, CultureInfo.InvariantCulture);
                        if (i < serial.Devices.Count) serial.Devices[i].Enabled = false;
                        else ethernet.Devices[i - serial.Devices.Count].Enabled = false;
                        break;
                    case ["clear"]: serial.Devices.Clear(); ethernet.Devices.Clear(); break;
                    default: throw new ArgumentException("see `help` for the settings commands");
                }
                // The tab is saved, then loaded back from the same file; the printed Load result
                // shows whether the read-back succeeded.
                settings.Save(tab);
                o.WriteLine($"saved to {settings.FilePath}; read back: {settings.Load(tab)}");
            }
            o.WriteLine($"[{tab.Header}] {tab.Details}");
            // k runs on across both lists, which gives the numbering that `settings disable N`
            // expects.
            var k = 0;
            o.WriteLine($"  {serial.Name}: {serial.Description}");
            foreach (var d in serial.Devices) o.WriteLine($"    {k++} serial:{d.PortName},{d.BaudRate} {(d.Enabled ? "enabled" : "disabled")}");
            o.WriteLine($"  {ethernet.Name}: {ethernet.Description}");
            foreach (var d in ethernet.Devices) o.WriteLine($"    {k++} ip:{d.Host} {(d.Enabled ? "enabled" : "disabled")}");
        }

        /// <summary>
        /// N indexes hardware.Controllers in list order. An out-of-range index gives an
        /// ArgumentException and a non-number gives a FormatException.
        /// </summary>
        private IController Controller(string n) =>
            hardware.Controllers.ElementAtOrDefault(int.Parse(n, CultureInfo.InvariantCulture)) ?? throw new ArgumentException($"no controller {n}; see `list`");

        private void List()
        {
            var controllers = hardware.Controllers;
            if (controllers.Count == 0) o.WriteLine("no controllers");
            for (var i = 0; i < controllers.Count; i++)
            {
                var c = controllers[i];
                var iio = c as IIOController;
                // The URI and transport are filled only for IIO controllers; for other controllers
                // those fields print empty.
                o.WriteLine($"{i} {c.GetType().Name} {iio?.Context?.Uri} transport={iio?.Transport} state={c.AttachmentState} id={c.HardwareId}");
                o.WriteLine($"    system={c.SystemInfo?.Title ?? "(none)"} [{string.Join(", ", c.SystemInfo?.Extensions.Select(e => e.Name) ?? [])}] carrier={c.SystemInfo?.ControllerCompatibility}" +
                            $"{(c is TinyIIOController t ? $" board={t.ControllerBoardInfo?.GetType().Name}" : "")}" +
                            $" actions=[{string.Join(", ", (c as IProvidesCustomTileActions)?.CustomTileActions.Select(a => a.DisplayText) ?? [])}]");
            }
        }

        // What the host does when a controller's tile is opened: build its system and open it on the controller.
        private async Task OpenAsync(IController controller)
        {
            // System info is built only when the controller has none yet; if building it fails,
            // the command stops with an error.
            if (controller.SystemInfo is null && !await controller.TryBuildSystemInfoAsync())
                throw new InvalidOperationException($"no system info for {controller.HardwareId}");
            // After the system is built, OpenSystemAsync adds it to the open systems, which is
            // what puts its nodes into Roots.
            var system = await controller.SystemBuilder!.BuildSystemAsync(controller.SystemInfo!)
                ?? throw new InvalidOperationException($"could not build system {controller.SystemInfo!.Title}");
            await hardware.OpenSystemAsync(controller, system);
            o.WriteLine($"opened system {system.Info.Title} on {controller.HardwareId}");
            PrintRoots();
        }

        private void PrintRoots()
        {
            for (var i = 0; i < Roots.Count; i++) o.WriteLine($"  {i} {Roots[i].Title} [{Roots[i].GetType().Name}] {Roots[i].Children.Count} children");
        }

        private ObjectNode Node(string path)
        {
            // A path such as 0.2.1 means root 0, then its child 2, then that node's child 1. A
            // non-integer segment throws a FormatException; a missing index throws an
            // ArgumentException.
            var indexes = path.Split('.').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            var node = Roots.ElementAtOrDefault(indexes[0]) ?? throw new ArgumentException($"no node {path}; see `tree`");
            foreach (var i in indexes.Skip(1)) node = node.Children.ElementAtOrDefault(i) ?? throw new ArgumentException($"no node {path}; see `tree`");
            return node;
        }

        private (ObjectNode, IParameter) Parameter(string address)
        {
            // Only the first colon splits the address, so an id that contains colons stays whole.
            // A numeric P is always taken as an index into the list Parameters gives, which is the
            // numbering tree prints. Any other text is matched against the exact UniqueId first,
            // then the DisplayName.
            var parts = address.Split(':', 2);
            if (parts.Length < 2) throw new ArgumentException("a parameter is addressed PATH:P, e.g. 0:3 or 0:sampling_frequency");
            var node = Node(parts[0]);
            var all = Parameters(node).Select(x => x.Parameter).ToList();
            var parameter = int.TryParse(parts[1], out var i) ? all.ElementAtOrDefault(i)
                : all.FirstOrDefault(p => p.UniqueId == parts[1]) ?? all.FirstOrDefault(p => p.DisplayName == parts[1]);
            return (node, parameter ?? throw new ArgumentException($"node {parts[0]} has no parameter {parts[1]}"));
        }

        // A node's parameters as the host shows them: its parameter collection, its bento-box groups, then its toolbars.
        private static IEnumerable<(string Group, IParameter Parameter)> Parameters(ObjectNode node) =>
            (node is IContainsParameterCollection c ? c.Parameters.Select(p => (c.Parameters.Name, p)) : [])
            .Concat(node is BentoBoxNode b ? b.ParameterCollections.SelectMany(g => g.Select(p => (g.Name, p)))
                .Concat(b.Toolbars.SelectMany(t => t.Select(p => ($"toolbar {t.Name}", p)))) : []);

        /// <summary>
        /// Prints the node line, then its parameters numbered continuously across groups, then each
        /// child with its index appended to the path and its indent two spaces deeper.
        /// </summary>
        private void PrintNode(ObjectNode node, string path, string indent)
        {
            o.WriteLine($"{indent}{path} {node.Title} [{node.GetType().Name}]{(node.IsInitialized ? "" : " (not initialized)")}{About(node)}");
            string? group = null;
            var i = 0;
            foreach (var (g, p) in Parameters(node))
            {
                // The assignment inside the interpolation updates group, so a group heading is
                // printed only when the group changes.
                if (g != group) o.WriteLine($"{indent}    -- {group = g}");
                o.WriteLine($"{indent}    {path}:{i++} {Describe(p)}");
            }
            for (var c = 0; c < node.Children.Count; c++) PrintNode(node.Children[c], $"{path}.{c}", indent + "  ");
        }

        /// <summary>
        /// Adds type-specific detail to a node's tree line; an analysis node's detail goes on its
        /// own line.
        /// </summary>
        private static string About(ObjectNode node) => node switch
        {
            AnalysisNode a => $"\n      provider {a.DataProvider.GetType().Name} {{{Scalars(a.DataProvider)}}}; analyzers: {string.Join(", ", a.Analyzers.Select(x => x.GetType().Name))}; channels: {string.Join(", ", a.Channels)}",
            MarkdownNode m => $" file={m.FilePath}",
            MemoryMapNode m => $" {m.Registers.Count} registers, controller {m.Controller?.GetType().Name}",
            DiagramNode d => d.Error is null ? $" {d.Result?.Elements.Count} elements, view {d.View?.GetType().Name}" : $" error: {d.Error}",
            _ => "",
        };

        /// <summary>
        /// Lists the public non-indexed properties whose type is primitive, enum or string as
        /// Name=value, and skips all others.
        /// </summary>
        private static string Scalars(object x) => string.Join(", ", x.GetType().GetProperties()
            .Where(p => p.GetIndexParameters().Length == 0 && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string)))
            .Select(p => $"{p.Name}={p.GetValue(x)}"));

        /// <summary>
        /// Returns the T of the first IParameter&lt;T&gt; that the parameter's type implements, or
        /// null when it implements none.
        /// </summary>
        private static Type? ValueType(IParameter p) => p.GetType().GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IParameter<>))?.GetGenericArguments()[0];

        /// <summary>
        /// Reads a property declared on IParameter&lt;T&gt; by name through reflection; the
        /// property must exist, otherwise this throws.
        /// </summary>
        private static object? Get(IParameter p, Type type, string property) =>
            typeof(IParameter<>).MakeGenericType(type).GetProperty(property)!.GetValue(p);

        /// <summary>
        /// Builds one line, for example: rate = 1000  "Sample rate"  (read-only). A dirty syncable
        /// parameter also shows its last synced value, and item choices are listed by their display
        /// text.
        /// </summary>
        private static string Describe(IParameter p)
        {
            if (p is ButtonParameter) return $"[button] {p.DisplayName} ({p.UniqueId})";
            var type = ValueType(p);
            if (type is null) return $"{p.UniqueId} ({p.GetType().Name})";
            var text = $"{p.UniqueId} = {Format(Get(p, type, "SoftwareValue"))}";
            if (p.DisplayName != p.UniqueId) text += $"  \"{p.DisplayName}\"";
            if (p is ISyncableParameter s && s.IsDirty) text += $"  (dirty; synced {Format(typeof(ISyncableParameter<>).MakeGenericType(type).GetProperty("SyncedValue")!.GetValue(p))})";
            if (!p.IsWriteEnabled) text += "  (read-only)";
            if (Get(p, type, "ItemsSource") is System.Collections.IEnumerable items) text += $"  items: {string.Join(" | ", items.Cast<object>())}";
            return text;
        }

        /// <summary>
        /// IFormattable values use the invariant culture, so 1.5 prints as "1.5" in any locale;
        /// null prints as "null".
        /// </summary>
        private static string Format(object? value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "null";

        private static object? ParseValue(IParameter p, Type type, string text)
        {
            // A value offered by the parameter's items is taken by its shown name.
            var item = (Get(p, type, "ItemsSource") as System.Collections.IEnumerable)?.Cast<object>().FirstOrDefault(i => i.ToString() == text);
            // An item must be matched by its ToString text exactly; the value set is its RawValue
            // property, which is read by reflection.
            if (item is not null) return item.GetType().GetProperty("RawValue")!.GetValue(item);
            // Text that is not an item's name is used as-is for strings, parsed case-insensitively
            // for enums, and converted with the type's invariant converter for anything else.
            return type == typeof(string) ? text : type.IsEnum ? Enum.Parse(type, text, true) : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        /// <summary>
        /// The hex digits get a leading "0" so the high bit is not taken as a sign: "0xFF" parses
        /// as "0FF", giving 255 rather than -1.
        /// </summary>
        private static System.Numerics.BigInteger ParseNumber(string text) => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? System.Numerics.BigInteger.Parse("0" + text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : System.Numerics.BigInteger.Parse(text, CultureInfo.InvariantCulture);

        private void PrintStub(TransactionStub stub)
        {
            // Result is read by reflection because only some stubs carry one. A null or Nothing
            // result is left off the line.
            var result = stub.GetType().GetProperty("Result")?.GetValue(stub);
            o.WriteLine($"outcome: {stub.Outcome}{(result is null or Nothing ? "" : $", result: {Format(result)}")}");
            // Each exception recorded on the stub is printed, with its inner exception's message
            // when there is one.
            foreach (var e in stub.Exceptions) o.WriteLine($"  exception {e.GetType().Name}: {e.Message}{(e.InnerException is { } inner ? $" ({inner.Message})" : "")}");
        }
    }

    /// <summary>The host's log, on the console.</summary>
    public class ConsoleLog(TextWriter o, LogLevel level) : ILogger
    {
        /// <summary>
        /// Messages below this level are dropped.
        /// </summary>
        public LogLevel Level { get; } = level;
        /// <summary>
        /// Only the first line of a message is printed, with its trailing whitespace trimmed, so
        /// multi-line logs take one console line each.
        /// </summary>
        public void Write(string message, LogLevel logLevel) { if (logLevel >= Level) o.WriteLine($"  [log {logLevel}] {message.Split('\n')[0].TrimEnd()}"); }
        public void Write(Exception exception, string message, LogLevel logLevel) => Write($"{message} {exception.GetType().Name}: {exception.Message}", logLevel);
        /// <summary>
        /// Every overload funnels into the first Write; the type argument is ignored.
        /// </summary>
        public void Write(string message, Type type, LogLevel logLevel) => Write(message, logLevel);
        public void Write(Exception exception, string message, Type type, LogLevel logLevel) => Write(exception, message, logLevel);
    }
}

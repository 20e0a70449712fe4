using DortaTor.Desktop.Kitana.Analysis;
using DortaTor.Desktop.Kitana.Analysis.Analyzers;
using DortaTor.Desktop.Kitana.Analysis.Analyzers.CommonFFT;
using DortaTor.Desktop.Kitana.Analysis.Enumerations;
using DortaTor.Desktop.Kitana.Attributes;
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Parameter.Binding;
using DortaTor.Desktop.Kitana.Parameter.Items;
using DortaTor.Desktop.Kitana.Plugin.Common.Analysis;
using DortaTor.Desktop.Kitana.Plugins.Common;
using DortaTor.Desktop.Kitana.Plugins.DiagramGeneric.Shapes;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Extensions;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport
{

    public abstract class IIODeviceNode : ObjectNode, IDeviceInfoIIO, IContainsParameterCollection
    {
        public abstract string IIODeviceName { get; }

        private ParameterObserver sampleFreqObserver;

        private readonly IEventAggregator eventAggregator = Locator.Current.GetServiceOrThrow<IEventAggregator>();

        public IList<string> DeviceAttributeKeys { get; protected set; } = new List<string>();
        public IEnumerable<IIODataSource> Channels { get; protected set; } = [];

        public virtual DefaultCaptureParameters DefaultCaptureParameters { get; } = new DefaultCaptureParameters();

        public IIOContext? Context { get; protected set; }

        public IIODevice? Device { get; protected set; }

        /// <summary>
        /// Retrieves a collection of device attributes associated with the current instance.
        /// </summary>
        public IEnumerable<AttributeParameter> DeviceAttributes => DeviceAttributeKeys
            .Select(key => Parameters.TryGetParameter(key, out var p) ? p as AttributeParameter : null)
            .Where(p => p != null);

        IReadOnlyDictionary<string, AttributeParameter>? IDeviceInfoIIO.Attributes => DeviceAttributes.ToDictionary(a => a.UniqueId);

        public IParameterCollection Parameters { get; } = new ParameterCollection("IIO Parameters");

        protected IIODeviceNode() : base()
        {
        }

        public override async Task InitializeNodeAsync()
        {
            //Reset any previously created parameters before we reload
            ResetIIOAttributeParameters();

            if (!await TryGetIIOContextAndDeviceAsync())
            {
                LogHost.Log(this).Warn("Failed to get the IIO Context. Cancelling IIO Node initialization.");
                // Resets a second time so that nothing partial is left behind after a failed
                // connection.
                ResetIIOAttributeParameters();
                return;
            }

            //Create device level IIO attribute parameters.
            await CreateDeviceAttributeParametersAsync();

            //Only bother creating channels if the device exists
            if (Device != null)
            {
                //Create channel level IIO attribute parameters.
                Channels = await CreateChannelsAsync(Device.Channels);

                //Create any required parameters
                if (Channels.Any())
                {
                    SetupCaptureParameters(Channels);
                }
            }
            //Publish the IIO Node initialized event message
            PublishNodeInitialized();
        }

        /// <summary>
        /// Called to push IIONodeInitialized event for the node.
        /// </summary>
        protected virtual void PublishNodeInitialized()
        {
            eventAggregator.Publish(new IIONodeInitializedEventArgs(this, Context?.Uri ?? string.Empty));
        }

        internal virtual void ResetIIOAttributeParameters()
        {
            //If there's any parameters, clear them as we are about to rebuild the list
            foreach (var p in Parameters)
            {
                // Each parameter is disposed before the collection is cleared, so no removed
                // parameter keeps holding resources.
                p.Dispose();
            }

            Parameters.Clear();
            // The keys are replaced together with the parameters so that DeviceAttributes cannot
            // resolve keys that no longer exist.
            DeviceAttributeKeys = new List<string>();

            foreach (var channel in Channels)
            {
                // Channels are disposed and replaced in the same way, so a reload starts from an
                // empty set.
                channel.Dispose();
            }
            Channels = [];
        }

        protected virtual async Task<bool> TryGetIIOContextAndDeviceAsync(bool recreateContext = false)
        {
            const int maxRetries = 3;
            const int delayMs = 100;

            // Attempt to get the IIO context with retry logic
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // Attempt to retrieve the IIO context from the node
                    var stub = new GetIIOContextHandler() { Context = this }.ExecuteAsync(new(recreateContext));
                    var results = await stub;
                    if (!results.Success || results.Context == null)
                    {
                        // Log the error on failure to find the IIO context
                        var exception = stub.Exceptions.FirstOrDefault()?.Message;
                        LogHost.Log(this).Warn($"IIO context could not be found on attempt {attempt}/{maxRetries}. {exception}");

                        if (attempt < maxRetries)
                        {
                            // The delay grows with the attempt number: 100 ms after the first
                            // failure, then 200 ms. No delay follows the final attempt.
                            await Task.Delay(delayMs * attempt);
                            continue;
                        }

                        Context = null;
                        Device = null;
                        return false;
                    }

                    // Set the IIO context
                    Context = results.Context; //Set on object node so it is available to other object nodes
                    // The device name is compared ordinally, and only the first device with that
                    // name is used.
                    Device = Context.Devices.FirstOrDefault(d => d.Name.EqualsOrdinal(IIODeviceName));
                    // A missing device is not retried. Context has already been set by this point,
                    // so it stays available to other nodes even though this returns false.
                    if (Device == null)
                    {
                        // Log a warning if the device could not be found in the context
                        LogHost.Log(this).Warn($"Could not find device with name {IIODeviceName} in context {Context.Uri}");

                        // Return failure if the device could not be found
                        return false;
                    }

                    // A success message is logged only when earlier attempts failed, so the log
                    // records that a retry was needed.
                    if (attempt > 1)
                    {
                        LogHost.Log(this).Info($"Successfully retrieved IIO context and device on attempt {attempt}/{maxRetries}");
                    }

                    // Return success
                    return true;
                }
                catch (Exception exception)
                {
                    LogHost.Log(this).Warn(exception, $"Failed to get IIO context and device on attempt {attempt}/{maxRetries}.");

                    if (attempt < maxRetries)
                    {
                        await Task.Delay(delayMs * attempt);
                        continue;
                    }

                }

            }
            // Log the final failure after all retry attempts
            LogHost.Log(this).Error($"Failed to get IIO context and device after {maxRetries} attempts.");
            // This point is reached only when the last attempt threw an exception. Non-exception
            // failures return earlier.
            return false;
        }

        /// <summary>
        /// Creates a list of attribute parameters from the device's attributes.
        /// </summary>
        protected virtual async Task CreateDeviceAttributeParametersAsync()
        {
            //The device must not be null in order to create attributes
            Device.AssertNotNull("Device", $"Could not resolve IIO device");

            //Create support attributes in ALL cases
            var parameters = await CreateAttributeParametersAsync(Device.Attributes);
            // Read-only device attributes are matched on their unique id as it stands, without any
            // prefix.
            if (this is IReadOnlyAttributesProvider readOnlyProvider)
            {
                //Update any read only attributes to make read only
                parameters.Where(a => readOnlyProvider.ReadOnlyDeviceAttributeIds.Contains(a.UniqueId))
                    .ToList()
                    .ForEach(a => a.IsWriteEnabled = false);
            }

            foreach (var parameter in parameters)
            {
                Parameters.Add(parameter);
            }

            // Only the parameters that were created successfully are recorded as keys. Attributes
            // that failed to read are absent.
            DeviceAttributeKeys = parameters.Select(a => a.UniqueId).ToList();
        }

        protected async Task<IList<AttributeParameter>> CreateAttributeParametersAsync(IEnumerable<IIOAttribute> attributes)
        {
            var parameters = new List<AttributeParameter>();

            //Get any attributeStatus that end with _available
            var validatorAttributeLookup = attributes.Where(a => a.Name.EndsWith("_available"))
                .ToDictionary(a => a.Name[..^"_available".Length]);
            // The "_available" attributes are left out here, so they never become parameters of
            // their own. They only feed validation for their base attribute.
            foreach (var attribute in attributes.Except(validatorAttributeLookup.Values))
            {
                //Try create a parameter and attribute support pair (only create the pair if all three go well)
                var createResult = await TryCreateAttributeParameterAsync(attribute);
                //An attribute is only valid if it can be created and have a parameter created also (supports not required).
                if (createResult.Item1)
                {
                    var parameter = createResult.Item2;
                    //Look to see if we have a validator for this attribute, if so apply appropriate validation options (such as items source)
                    if (validatorAttributeLookup.TryGetValue(parameter.DisplayName, out var availableAttribute))
                    {
                        await ApplyValidationOptionsForAttributeAsync(parameter, availableAttribute);
                    }
                    parameters.Add(parameter);
                }
            }
            return parameters;
        }

        protected virtual async Task<IList<IIODataSource>> CreateChannelsAsync(IEnumerable<IIOChannel> channels)
        {
            var dataSources = new List<IIODataSource>();

            foreach (var channel in channels)
            {
                // Only buffered channels become data sources. Attributes of unbuffered channels
                // get no parameters.
                if (channel.IsBuffered)
                {
                    // The data source receives the node's shared parameter collection, and its own
                    // keys are recorded below.
                    var iioChannel = new IIODataSource(channel, Parameters);
                    var parameters = await CreateAttributeParametersAsync(channel.Attributes);
                    //Ensure that any Read-Only platform attributes are not editable
                    if (this is IReadOnlyAttributesProvider readOnlyProvider)
                    {
                        // Channel attribute ids are qualified as "channelName.id", so the
                        // configured read-only ids are prefixed with the channel name before
                        // matching.
                        parameters.Where(a => readOnlyProvider.ReadOnlyChannelAttributeIds.Select(id => channel.GetName() + "." + id).Contains(a.UniqueId))
                            .ToList()
                            .ForEach(a => a.IsWriteEnabled = false);
                    }

                    foreach (var parameter in parameters)
                    {
                        Parameters.Add(parameter);
                    }

                    iioChannel.AttributeKeys = parameters.Select(p => p.UniqueId).ToList();
                    dataSources.Add(iioChannel);
                }
            }

            return dataSources;
        }

        protected virtual void SetupCaptureParameters(IEnumerable<IIODataSource> dataSources)
        {
            //Update all analysis synchronize node providers with IIO data
            var analysisNodes = Children.OfType<AnalysisNode>();
            foreach (var analysisNode in analysisNodes)
            {
                if (analysisNode.DataProvider is IIOChannelDataProvider iioChannelDataProvider)
                {
                    iioChannelDataProvider.IsInterleaved = DefaultCaptureParameters.Interleaved;
                    iioChannelDataProvider.SampleCountPerChannel = DefaultCaptureParameters.SampleCount;
                    // The write is started without awaiting it, so the parameter may update after
                    // this method has moved on.
                    if (iioChannelDataProvider.Parameters.TryGetParameter("samplecountperchannel", out var sampleCountParameter))
                        _ = sampleCountParameter.TrySetDataAsync(iioChannelDataProvider.SampleCountPerChannel);
                    // The widest channel sets the resolution, so channels of mixed widths all use
                    // the largest bit count.
                    var maxBits = dataSources.Max(c => c.InnerChannel.Format.Bits);
                    // The storage length in bits is turned into bytes; for example, a length of 16
                    // gives 2 bytes per sample.
                    var maxBytes = dataSources.Max(c => c.InnerChannel.Format.Length) / 8;
                    iioChannelDataProvider.BytesPerSample = (int)maxBytes;

                    analysisNode.Channels = dataSources;
                    var fft = analysisNode.Analyzers?.OfType<CommonFFTAnalyzer>().FirstOrDefault();
                    if (fft != null)
                    {
                        fft.Settings.Resolution = (int)maxBits;
                    }
                    var histogram = analysisNode.Analyzers?.OfType<HistogramAnalyzer>().FirstOrDefault();
                    if (histogram != null)
                    {
                        histogram.Resolution = (int)maxBits;
                        // The histogram is always set to two's complement here, whatever the
                        // channel format says.
                        histogram.Format = BinaryNumberFormat.TwosComplement;
                    }
                }
            }
            // Sample-frequency binding runs once for all data sources, after every analysis node
            // has been configured.
            BindDataSourcesSampleFrequency(dataSources);
        }

        /// <summary>
        /// Observe the sample frequency parameter and push changes to the given datasources
        /// </summary>
        /// <param name="dataSources">The collection of datasources that need to be updated when the sample frequency changes</param>
        protected virtual void BindDataSourcesSampleFrequency(IEnumerable<IIODataSource> dataSources)
        {
            // The match is case-insensitive and takes only the first device attribute with that
            // id.
            var sampleFrequency = DeviceAttributes.FirstOrDefault(p => p.UniqueId.EqualsOrdinal("sampling_frequency", true));
            if (sampleFrequency != null)
            {
                // The observer is kept in a field so that DoDispose, or the next binding, can release it.
                sampleFreqObserver?.Dispose();
                sampleFreqObserver = new ParameterObserver(async (p) =>
                {
                    // Changes are pushed only when the parameter is not dirty, so a value the user
                    // has not yet written is never sent to the data sources.
                    if (p is ISyncableParameter<string> sampleFrequency && !sampleFrequency.IsDirty)
                    {
                        // The rate is read at hardware level, so the data sources receive the
                        // value the device actually accepted.
                        var sampleFreq = await sampleFrequency.GetDataAsync(DataLevel.Hardware);
                        //Parse and set sample frequency on data providers
                        if (!double.TryParse(sampleFreq, out var rateHz))
                        {
                            LogHost.Log(this).Warn($"Could not parse sample frequency value '{sampleFreq}' to double.");
                            return;
                        }
                        dataSources.ForEach(d => d.SampleFrequencyHz = rateHz);
                    }
                }, sampleFrequency);
                // Calls back once now, so the data sources start with the board's rate.
                sampleFreqObserver.Enable(true);
            }
        }

        protected virtual async Task<(bool, AttributeParameter?)> TryCreateAttributeParameterAsync(IIOAttribute attr)
        {
            AttributeParameter? parameter = null;
            bool result = true;
            try
            {
                //Create parameter, read throughly and synchronize both the cache and model
                parameter = new AttributeParameter(attr, this);
                // The value is read from hardware first, then copied into the cache and the model,
                // so all three levels start out equal; it is also the default that Reset returns to.
                var data = await parameter.GetDataAsync(DataLevel.Hardware);
                parameter.DefaultValue = data;
                await parameter.SetDataAsync(DataLevel.Cache, data);
                await parameter.SetDataAsync(DataLevel.Model, data);
            }
            catch (Exception exception)
            {
                LogHost.Log(this).Warn("Could not create attribute parameter for " + attr.Name + ". " + exception.Message);
                result = false;
            }
            // Success requires both that no exception occurred and that a parameter was created.
            // On failure the parameter may still be returned but must not be used.
            return (result && (parameter != null), parameter);
        }

        protected virtual async Task ApplyValidationOptionsForAttributeAsync(AttributeParameter parameter, IIOAttribute availableAttribute)
        {
            //Get items available from device to support validation of the attribute count.
            var response = await new ReadAttributeHandler() { Context = this }.ExecuteAsync(new(availableAttribute));
            if (!string.IsNullOrEmpty(response))
            {
                //Split the available values into items and choose the widget from their count
                var items = response.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => new ParameterItem<string>(x));
                parameter.ItemsSource = items;
                // A single allowed value means the user has nothing to choose, so the widget is
                // shown as read-only text.
                if (items.Count() == 1)
                {
                    parameter.WidgetType = DortaTor.Desktop.Toolbox.Enumerations.Numerics.Widget.ReadOnlyTextBox;
                }
                else
                {
                    //multiselect allows multiple and single as well
                    parameter.WidgetType = DortaTor.Desktop.Toolbox.Enumerations.Numerics.Widget.MultiSelect;
                }
            }
        }

        protected override void DoDispose()
        {
            // Disposing the observer stops callbacks from reaching data sources after the node is
            // gone.
            sampleFreqObserver?.Dispose();
            base.DoDispose();
        }

    }

    public abstract class IIOLRCDeviceNode : IIODeviceNode, ILRCResourcesProvider
    {
        public abstract string LRCResourcesJsonFileName { get; }
        public abstract IEnumerable<string> ExpectedIIODeviceNames { get; }
        public abstract Func<IEnumerable<DeviceTreeProperty>, string> BitstreamFilePathLocator { get; }

        public LRCResources LRCInfo { get; private set; }

        /// <summary>
        /// Parameters to use for the IIIO LRC Setup. If set, this is always used instead of the default parameters.
        /// </summary>
        internal LRCParameters? LRCSetupParameters { get; set; }

        public bool IsLRCSetupSuccessful { get; private set; }

        public override async Task InitializeNodeAsync()
        {
            if (string.IsNullOrEmpty(LRCResourcesJsonFileName))
            {
                LogHost.Log(this).Warn($"LRCResources Json is not set for {GetType().Name}.");
            }
            else
            {
                if (!await TryParseLRCResourcesAsync())
                {
                    LogHost.Log(this).Warn("LRCResources was found but wasn't valid! Skipping setup.");
                }
                else
                {
                    try
                    {
                        //LRC NODE SETUP HAPPENS HERE
                        var transaction = new LRCSetupTransaction() { Context = this };
                        // Parameters assigned beforehand are kept, and defaults are built only
                        // when none were set.
                        LRCSetupParameters ??= new LRCParameters(LRCInfo, BitstreamFilePathLocator, ExpectedIIODeviceNames);
                        var lrcStub = transaction.ExecuteAsync(LRCSetupParameters);
                        await lrcStub;
                        // Setup counts as successful only for a Success outcome. Any exception
                        // leaves the flag false.
                        IsLRCSetupSuccessful = lrcStub.Outcome == TransactionOutcome.Success;
                    }
                    catch (Exception ex)
                    {
                        LogHost.Log(this).Error(ex, $"Exception occurred during LRC setup for {GetType().Name}.");
                    }
                }
            }
            // Base initialization always runs, whether the LRC resources were found, valid or set
            // up successfully.
            await base.InitializeNodeAsync();
        }

        /// <summary>
        /// Parses the LRC resources from the Json file and validates it.
        /// </summary>
        private async Task<bool> TryParseLRCResourcesAsync()
        {
            var plugin = this.GetEvalSystem();
            if (plugin != null)
            {
                var path = plugin?.Info.Metadata?.LoadContext?.LoadPath;
                if (string.IsNullOrEmpty(path))
                {
                    LogHost.Log(this).Error("Could not find plugin load path for LRC configuration.");
                    return false;
                }

                // The plugin folder is searched recursively, and the first file with the matching
                // name is used.
                var configurationFile = Directory.GetFiles(path, LRCResourcesJsonFileName, SearchOption.AllDirectories).FirstOrDefault();
                if (string.IsNullOrEmpty(configurationFile))
                {
                    LogHost.Log(this).Error($"LRC Resources json file not found in plugin path '{path}'");
                    return false;
                }

                try
                {
                    var parsedInfo = await LRCResourcesJsonParser.LoadAsync(configurationFile);
                    var isValid = ValidateLRCInfo(parsedInfo);
                    if (isValid)
                    {
                        // The previous resources' device tree properties are disposed before being
                        // replaced, so they do not outlive the new set.
                        LRCInfo.DTProperties?.ForEach(p => p.Dispose());
                        LRCInfo = parsedInfo;
                    }
                    return isValid;
                }
                catch (Exception ex)
                {
                    LogHost.Log(this).Warn("Failed to parse LRC Resources json.", ex);
                }
            }

            // Reached when no eval system is found, or when parsing threw an exception.
            return false;
        }

        private bool ValidateLRCInfo(LRCResources info)
        {
            return true;
        }
    }


}

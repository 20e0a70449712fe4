/*
 * Wraps one IIO context as a hardware controller. The static CreateAsync factory or
 * TrySetContextAsync installs a context, and the Context setter disposes the previous one and
 * builds a fresh system builder keyed by HardwareId. TryBuildSystemInfoAsync turns the context's
 * hw_mezzanine and hw_carrier attributes into SystemInfo, and falls back to a debugger-only system
 * when the board is unrecognised. Attachment state lives in a BehaviorSubject that
 * RefreshAttachmentState updates by pinging, by reading registers or attributes, or by re-opening
 * the context in the background, with LockHandler gating that refresh. TryUpdateContextUriAsync
 * moves to a new URI and rolls back to the old one when either step fails.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Exceptions;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.EvalSystem;
using static DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers.IIOContext;
using DortaTor.Desktop.Kitana.Hardware;
using DortaTor.Desktop.Kitana.Hardware.Photonics.Controller;
using DortaTor.Desktop.Kitana.Plugin.Common;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.GenericIIO;
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Toolbox.Extensions;
using Splat;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller
{
    public class IIOController : ControllerBase, IControllerInfoProvider<IIOContext>, IEnableLogger, IProvidesCustomTileActions
    {
        /// <summary>
        /// Stays null until TrySetContextAsync first succeeds; most members dereference it with !
        /// and so require a context to be set.
        /// </summary>
        private IIOContext? context = null;
        private ISystemBuilder? systemBuilder = null;
        /// <summary>
        /// Starts as Missing. As a BehaviorSubject it replays the latest state to each new
        /// subscriber and keeps it in Value for the AttachmentState getter.
        /// </summary>
        private readonly BehaviorSubject<ControllerAttachmentState> attachmentStateSubject = new(ControllerAttachmentState.Missing);

        /// <summary>
        /// Gives each controller one Debug tile action whose parameters point back at this
        /// instance; because the property is init-only, an object initializer can still replace the
        /// list.
        /// </summary>
        protected IIOController()
        {
            var debugAction = CreateGenericIIODebuggerAction();
            CustomTileActions = [debugAction];
        }

        public IIOContext? Context
        {
            get => context;
            protected set
            {
                // The old context is disposed only if it is not already disposed, so replacing a
                // context through this setter does not dispose it twice.
                if (context is { IsDisposed: false })
                {
                    context.Dispose();
                }

                context = value;
                // This runs after the field is assigned because HardwareId reads the new context,
                // so a derived HardwareId (such as the Linux session id) is what the builder
                // receives.
                systemBuilder = new SimpleSystemBuilder(HardwareId, this.GetType());
                Name = context!.Name;
            }
        }
        /// <summary>
        /// Identity defaults to the context URI, which requires a context to be set.
        /// </summary>
        public override string? HardwareId => context!.Uri;
        private static readonly string DebuggerContract = typeof(GenericIIODebugger).GetContract();
        public override ISystemBuilder? SystemBuilder => systemBuilder;
        /// <summary>
        /// This is not a plain getter: it refreshes first, which may ping the hardware, then
        /// returns whatever the subject holds. That can be the previous value while the lock is
        /// held or a background refresh is pending.
        /// </summary>
        public override ControllerAttachmentState AttachmentState
        {
            get
            {
                RefreshAttachmentState();
                return attachmentStateSubject.Value;
            }
        }
        /// <summary>
        /// Exposed through AsObservable so subscribers can watch states but not push them.
        /// </summary>
        public IObservable<ControllerAttachmentState> AttachmentStateObservable => attachmentStateSubject.AsObservable();
        public TransportMode Transport
        {
            get
            {
                var uri = Context?.Uri;
                // Arms are tested top to bottom, so a loopback ip: URI matches Local before the
                // general ip: arm could class it as IP. For example, a usb: prefix gives USB and
                // an unrecognised prefix gives Unknown.
                return uri switch
                {
                    null => TransportMode.Unknown,
                    _ when uri.StartsWith("usb:", StringComparison.Ordinal) => TransportMode.USB,
                    _ when uri.StartsWith("ip:127.0.0.1", StringComparison.Ordinal) => TransportMode.Local,
                    _ when uri.StartsWith("local:", StringComparison.Ordinal) => TransportMode.Local,
                    _ when uri.StartsWith("ip:", StringComparison.Ordinal) => TransportMode.IP,
                    _ when uri.StartsWith("serial:", StringComparison.Ordinal) => TransportMode.Serial,
                    _ => TransportMode.Unknown,
                };
            }
        }
        /// <summary>
        /// The explicit implementation hands out the current context and requires one to be set.
        /// </summary>
        IIOContext IControllerInfoProvider<IIOContext>.Info => Context!;
        public IEnumerable<CustomTileAction> CustomTileActions { get; init; }

        /// <summary>
        /// Returns null after logging when the first context cannot be created, so callers must
        /// check for null.
        /// </summary>
        public static async Task<IIOController?> CreateAsync(string uri)
        {
            var controller = new IIOController();
            var result = await controller.TrySetContextAsync(uri);
            if (!result)
            {
                LogHost.Default.Error($"Failed to create controller for {uri}");
                return default;
            }

            return controller;
        }

        /// <summary>
        /// Releases both the context and the lock handler.
        /// </summary>
        public void Dispose()
        {
            Context?.Dispose();
            LockHandler.Dispose();
        }

        public async Task<bool> TrySetContextAsync(string uri)
        {
            // Only the first call creates a new IIOContext and goes through the Context setter
            // (dispose old, new system builder, new Name). Later calls ask the existing context to
            // switch URI in place, so the system builder and Name are not rebuilt.
            if (Context is null)
            {
                try
                {
                    Context = await IIOContext.CreateAsync(uri);
                    return true;
                }
                catch (Exception e)
                {
                    // Creation failures of any kind are logged and reported as false instead of
                    // being thrown.
                    this.Log().Warn(e);
                    return false;
                }
            }
            return await Context.TrySetURIAsync(uri);
        }

        public override async Task<bool> TryBuildSystemInfoAsync()
        {
            try
            {
                // hw_mezzanine is required; without it nothing is built and SystemInfo keeps its
                // previous value.
                if (!Context!.Attributes.TryGetValue("hw_mezzanine", out var hwMezzanine))
                {
                    this.Log().Warn($"Could not build system info for {Context.Uri}: hw_mezzanine attribute not found.");
                    return false;
                }

                // Only the first space-separated token is used: a value "ABC REV-B" yields "ABC",
                // and an empty value yields an empty id.
                var pids = hwMezzanine.Split(' ').First();
                var carrier = Context.Attributes.TryGetValue("hw_carrier", out var hwCarrier)
                    ? hwCarrier
                    : null;
                // Carrier compatibility is applied only when hw_carrier exists, and it is applied
                // before BuildSystemInfoAsync runs.
                if (carrier is not null) SystemBuilder!.SetControllerCompatibility(carrier);
                var result = await systemBuilder!.BuildSystemInfoAsync([pids]);
                // An unrecognised board still gets a usable system: the unknown result is swapped
                // for a debugger system titled after it.
                if (result is UnknownEvalSystemInfo unknownEvalSystemInfo)
                {
                    result = BuildDebuggerSystemInfo(unknownEvalSystemInfo.Title);
                }
                // SystemInfo is overwritten even when the build returns null, and the return value
                // reports whether anything was built.
                SystemInfo = result;
                return result is not null;
            }
            catch (Exception e)
            {
                this.Log().Warn(e);
                return false;
            }
        }

        /// <summary>
        /// Takes over another controller's URI. The URI is read before the other controller is
        /// disposed, and then this controller switches to it while keeping its own subject and
        /// subscribers.
        /// </summary>
        internal async Task<bool> TryUpdateFromAsync(IIOController? other)
        {
            this.Log().Info($"IIOController {HardwareId}: replacing Context ({Context!.Uri}) with new Context ({other!.Context!.Uri})");
            var uri = other.Context.Uri;
            other.Dispose();
            return await TryUpdateContextUriAsync(uri);
        }

        /// <summary>
        /// Applies a new URI in two steps, context then system info. If either step fails, it
        /// re-applies the old URI and rebuilds system info, and it returns false on every failure
        /// path even when the rollback works.
        /// </summary>
        internal async Task<bool> TryUpdateContextUriAsync(string newUri)
        {
            this.Log().Info($"IIOController {HardwareId}: updating Context URI from {Context!.Uri} to {newUri}");
            // Captured before any change, so the rollback still has the old URI after the context
            // has switched.
            var currentUri = Context!.Uri!;

            // Try with new URI
            if (!await TrySetContextAsync(newUri))
            {
                this.Log().Warn($"Failed to create context for {newUri}, reverting to {currentUri}");
                // Revert on failure
                if (!await TrySetContextAsync(currentUri))
                {
                    this.Log().Error($"Failed to revert context to {currentUri}");
                    return false;
                }
                // A failed rebuild after a successful revert is only logged; the result is false
                // either way.
                if (!await TryBuildSystemInfoAsync())
                {
                    this.Log().Warn($"Reverted to {currentUri} but system info rebuild failed");
                }
                return false;
            }

            if (!await TryBuildSystemInfoAsync())
            {
                this.Log().Warn($"Failed to build system info for {newUri}, reverting to {currentUri}");
                // Revert on failure
                if (!await TrySetContextAsync(currentUri))
                {
                    this.Log().Error($"Failed to revert context to {currentUri}");
                    return false;
                }
                if (!await TryBuildSystemInfoAsync())
                {
                    this.Log().Warn($"Reverted to {currentUri} but system info rebuild failed");
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides synchronously and in order: locked leaves the state unchanged; a missing or
        /// disposed context gives Error; a successful Ping gives Ready; Ping error 129 falls
        /// through to parameter reads; any other HardwareIIOException gives Error. Exceptions of
        /// other types propagate to the caller.
        /// </summary>
        virtual internal void RefreshAttachmentState()
        {
            // While the lock is held, the context is being re-opened under it (as in
            // RunBackupAttachmentStateRefreshAsync), so the last published state is kept.
            if (LockHandler.IsLocked)
            {
                return;
            }

            if (Context?.IsDisposed ?? true)
            {
                attachmentStateSubject.OnNext(ControllerAttachmentState.Error);
                return;
            }

            try
            {
                Context.Ping();
                attachmentStateSubject.OnNext(ControllerAttachmentState.Ready);
            }
            catch (HardwareIIOException e) when (e.ErrorCode == 129)
            {
                // Ping was not found so the resolution will be determined by reading a parameter
                RefreshStateByReadingParameter();
            }
            catch (HardwareIIOException)
            {
                attachmentStateSubject.OnNext(ControllerAttachmentState.Error);
            }
        }

        /// <summary>
        /// Probes each device in turn, and the first successful read of register 0 marks Ready.
        /// Failing that, it tries the attributes of the first device that has any: one readable
        /// attribute gives Ready, none gives Error. Anything thrown outside these per-item tries
        /// gives Error.
        /// </summary>
        private void RefreshStateByReadingParameter()
        {
            try
            {
                foreach (var device in Context!.Devices)
                {
                    try
                    {
                        device.ReadRegister(0);
                        attachmentStateSubject.OnNext(ControllerAttachmentState.Ready);
                        return;
                    }
                    catch 
                    {
                        // One device might fail/not respond, we check the next until we find something that responds.
                    }
                }

                // This is the fallback: only attempt if standard register reads failed across all devices.
                var deviceWithAttributes = Context.Devices.FirstOrDefault(d => d.Attributes.Any());
                if (deviceWithAttributes is not null)
                {
                    foreach (var attribute in deviceWithAttributes.Attributes)
                    {
                        try
                        {
                            attribute.Read();
                             attachmentStateSubject.OnNext(ControllerAttachmentState.Ready);
                            return; 
                        }
                        catch 
                        {
                            // Try continuing
                        }
                    }
                    
                    // Context exists, has attributes, but we still couldn't read anything.
                    attachmentStateSubject.OnNext(ControllerAttachmentState.Error);
                }
                else
                {
                    // With no device attributes to try, including a context with no devices, the
                    // heavier re-open runs on the thread pool. The caller returns at once and the
                    // result arrives later through the subject.
                    Task.Run(async () =>
                    {
                        try
                        {
                            var newState = await RunBackupAttachmentStateRefreshAsync();
                            attachmentStateSubject.OnNext(newState);
                        }
                        catch (Exception e)
                        {
                            this.Log().Error(e, "Failed to refresh attachment state");
                            // A failure inside the background refresh is published as Missing
                            // rather than Error.
                            attachmentStateSubject.OnNext(ControllerAttachmentState.Missing);
                        }
                    });
                }
            }
            catch
            {
                // Catch-all for outer Context errors
                attachmentStateSubject.OnNext(ControllerAttachmentState.Error);
            }
        }

        /// <summary>
        /// Waits up to one second for the lock, and not getting it yields Missing. While the lock
        /// is held, RefreshAttachmentState returns early, so no other refresh interleaves with the
        /// re-open. The current URI is re-applied through TrySetContextAsync, which switches an
        /// existing context in place.
        /// </summary>
        protected virtual async Task<ControllerAttachmentState> RunBackupAttachmentStateRefreshAsync()
        {
            try
            {
                if (!await LockHandler.TryLockAsync(TimeSpan.FromSeconds(1)))
                {
                    return ControllerAttachmentState.Missing;
                }
                
                var result = await TrySetContextAsync(Context!.Uri!);
                return result 
                    ? ControllerAttachmentState.Ready 
                    : ControllerAttachmentState.Error;
            }
            finally
            {
                LockHandler.TryUnlock();
            }
        }

        private CustomTileAction CreateGenericIIODebuggerAction()
        {
            var openGenericIIOTransaction = new OpenGenericIIODebuggerTransaction();
            var openGenericIIOParams = new OpenGenericIIODebuggerTransaction.OpenGenericIIOParameters(this);
            return new CustomTileAction
            {
                DisplayText = "Debug",
                ClickTransaction = openGenericIIOTransaction,
                Parameters = openGenericIIOParams
            };
        }

        /// <summary>
        /// Wraps a title in a system with a single debugger extension. Title gets a " (Debug)"
        /// suffix unless it already ends with "(Debug)": "Board" becomes "Board (Debug)", while
        /// "Board (Debug)" is kept. DisplayName keeps the title exactly as passed in.
        /// </summary>
        public static EvalSystemInfo BuildDebuggerSystemInfo(string title)
        {
            var finalTitle = title.EndsWithOrdinal("(Debug)") ? title : $"{title} (Debug)";
            var systemInfo = new EvalSystemInfo(
            [
                new ExtensionMetadata
                {
                    Contract = DebuggerContract,
                    DisplayName = title,
                    Name = "IIO Debugger"
                }
            ])
            {
                Title = finalTitle
            };

            return systemInfo;
        }
    }
}

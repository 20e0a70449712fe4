/*
 * Finds IIO controllers by running a context search and creating one LinuxIIOController for each
 * URI it returns. The new batch is then de-duplicated by hardware ID, first within itself and then
 * against the controllers the caller already holds, and every controller dropped along the way is
 * disposed. USB controllers that survive are passed to a background loop. That loop repeatedly
 * searches again and moves each controller to a context reporting the same hardware ID. The
 * running loop and its cancellation source are kept as instance state, so each call that yields
 * USB controllers cancels the previous loop before starting a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Extensions;
using Splat;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.ControllerFinder
{
    internal class LinuxIIOControllerFinder : IEnableLogger
    {
        /// <summary>
        /// Handle to the latest background search; nothing here awaits it, so its failures surface
        /// only through the loop's own logging.
        /// </summary>
        private Task ipContextSearch;
        /// <summary>
        /// Replaced on every call that finds USB controllers; cancelling it stops the loop at its
        /// next check or during its delay.
        /// </summary>
        private CancellationTokenSource ipSearchCancellation;

        /// <summary>
        /// A null existingControllers is treated as empty, and only LinuxIIOController instances
        /// among them are compared.
        /// </summary>
        internal async Task<IEnumerable<IIOController>> GetControllersAsync(
            IEnumerable<IController> existingControllers = null)
        {

            SearchForContextsTransaction tsc = new ();
            var stub = tsc.ExecuteAsync(new SearchForContextsTransaction.SearchParameters(true, true, false));
            var detectedContextUris = await stub;
            // A failed outcome or a null URI list yields an empty result instead of an exception,
            // with the transaction's collected exceptions logged.
            if (stub.Outcome != TransactionOutcome.Success || detectedContextUris == null)
            {
                this.Log().Error("IIO Context search failed.", new object[] { stub.Exceptions });
                return Array.Empty<IIOController>();
            }

            // All controllers are created concurrently; OfType drops null results and anything
            // that is not a LinuxIIOController.
            var controllersList = (await Task.WhenAll(detectedContextUris.Select(LinuxIIOController.CreateAsync)))
                .OfType<LinuxIIOController>();


            // De-duplicating the batch first means the comparison with existing controllers sees
            // at most one new controller per hardware ID.
            var filtered = FilterNewControllers(controllersList);
            var filteredExisting =
                await FilterAgainstExistingControllers(filtered, existingControllers?.OfType<LinuxIIOController>() ?? []);

            var usbControllers =
                filteredExisting.Where(c => c.Context.ConnectionType == IIOContext.Backend.USB).ToList();
            if (usbControllers.Any())
            {
                // An earlier loop is cancelled so that only the latest set of USB controllers is
                // polled.
                if (this.ipSearchCancellation != null)
                {
                    await this.ipSearchCancellation.CancelAsync();
                }

                this.ipSearchCancellation = new CancellationTokenSource();
                // Started without awaiting, so this method returns at once; the loop waits 1000 ms
                // before each of up to 8 searches, roughly 8 seconds plus search time at most.
                this.ipContextSearch = this.ReplaceUSBContextsWithIPContextAsync(usbControllers, 1000, 8,
                    ipSearchCancellation.Token);
            }

            // USB controllers in this list may have their URI switched later by the background
            // loop.
            return filteredExisting;
        }

        /// <summary>
        /// Example: one hardware ID with USB, IP, USB keeps the IP controller and disposes both USB
        /// ones; two USB controllers with another ID keep the first in input order and dispose the
        /// second.
        /// </summary>
        private static List<IIOController> FilterNewControllers(IEnumerable<IIOController> controllers)
        {
            // Group controllers by HardwareId to identify duplicates
            var groupedControllers = controllers.GroupBy(c => c.HardwareId).ToList();
            var result = new List<IIOController>();
            var discardedControllers = new List<IIOController>();

            foreach (var group in groupedControllers)
            {
                // If there's only one controller for this HardwareId, keep it
                if (group.Count() == 1)
                {
                    result.Add(group.First());
                    continue;
                }

                // Multiple controllers with the same HardwareId - prioritize IP over USB
                var ipController = group.FirstOrDefault(c => c.Context.ConnectionType == IIOContext.Backend.IP);

                if (ipController != null)
                {
                    // Found IP controller - take it and discard the rest
                    result.Add(ipController);
                    discardedControllers.AddRange(group.Where(c => c != ipController));
                    continue;
                }

                // No IP controller found in the group - take the first one (could be USB)
                result.Add(group.First());
                discardedControllers.AddRange(group.Skip(1));
            }

            // Dispose of controllers we're throwing away
            foreach (var controller in discardedControllers)
            {
                controller.Dispose();
            }

            return result;
        }

        /// <summary>
        /// A new controller whose hardware ID is already known never reaches the result: either the
        /// existing controller takes its data, or the new one is disposed.
        /// </summary>
        private async Task<List<IIOController>> FilterAgainstExistingControllers(
            IEnumerable<IIOController> newControllers,
            IEnumerable<LinuxIIOController> existingControllers)
        {
            var result = new List<IIOController>();
            var newList = newControllers.ToList();
            var newIpControllers = newList.Where(c => c.Transport == TransportMode.IP).ToList();
            var existingIpControllers = existingControllers.Where(c => c.Transport == TransportMode.IP).ToList();

            foreach (var newController in newList)
            {
                // Handle IP controllers - check against existing controller's Context.Uri (hostname/IP)
                if (newController.Transport == TransportMode.IP)
                {
                    // Find existing controller by matching hardware ID
                    var existingIpController = existingControllers
                        .FirstOrDefault(c => c.HardwareId.EqualsOrdinal(newController.HardwareId));

                    // Example: an existing board at one host reappearing at another host is
                    // updated in place; the same board at the same host gives the new object
                    // nothing to do.
                    if (existingIpController != null)
                    {
                        // Check if the existing controller's hostname matches the new controller's hostname
                        if (!existingIpController.Context.Uri.EqualsOrdinal(newController.Context.Uri))
                        {
                            await existingIpController.TryUpdateFromAsync(newController);
                        }
                        else
                        {
                            // The same board at the same address: the new connection is not needed.
                            newController.Dispose();
                        }
                    }
                    else
                    {
                        // No existing controller with this hardware ID - add as new
                        result.Add(newController);
                    }
                }
                // Handle USB controllers - only add if no IP controller exists for this hardware ID
                else if (newController.Transport == TransportMode.USB)
                {
                    // A USB controller is dropped if any IP controller, new or existing, has the
                    // same hardware ID compared ordinally.
                    bool hasCorrespondingIpController = newIpControllers
                                                            .Union(existingIpControllers)
                                                            .FirstOrDefault(ip => ip.HardwareId.EqualsOrdinal(newController.HardwareId))
                                                        != null;
                    if (!hasCorrespondingIpController)
                    {
                        result.Add(newController);
                    }
                    else
                    {
                        this.Log().Debug(
                            $"Discarding USB controller ({newController.Context.Uri}) because IP version exists for hardware ID: " +
                            newController.HardwareId);
                        newController.Dispose(); // Dispose of discarded controller
                    }
                }
                // Handle other controller types - no filtering for context URI
                else
                {
                    // Controllers with any other transport pass through unchanged.
                    result.Add(newController);
                }
            }

            return result;
        }

        /// <summary>
        /// Polls up to the given number of times and removes each controller from its working list
        /// once its URI has been switched.
        /// </summary>
        private async Task ReplaceUSBContextsWithIPContextAsync(
            IEnumerable<IIOController> controllers, int delayMs, int iterations, CancellationToken token)
        {

                // Create a background task that will continuously search for IP versions

            var controllersList = controllers.ToList();
            try
            {
                int i = 0;
                this.Log().Info($"Starting background IP search for {controllersList.Count} USB controllers (max {iterations} iterations)");
                while (i < iterations)
                {
                    // Exit if no more controllers to process
                    if (!controllersList.Any())
                    {
                        this.Log().Debug("Background IP search completed - all controllers replaced");
                        break;
                    }

                    // This exception is caught below and logged as a cancellation, ending the loop
                    // quietly.
                    if (token.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("IP context search cancelled!");
                    }

                    // The delay also throws OperationCanceledException when cancellation arrives
                    // while waiting.
                    await Task.Delay(delayMs, token);

                    // Search for both USB and IP contexts to find replacements
                    var updatedDetectedUris =
                        await new SearchForContextsTransaction().ExecuteAsync(
                            new SearchForContextsTransaction.SearchParameters(false, true, false));

                    IIOContext[] updatedContexts;
                    try
                    {
                        // A null search result becomes an empty list; if creating any one context
                        // throws, the exception is logged, rethrown and ends the whole loop.
                        updatedContexts = await Task.WhenAll((updatedDetectedUris ?? []).Select(IIOContext.CreateAsync));
                    }
                    catch (Exception ex)
                    {
                        this.Log().Error(ex, "Background IP search failed when creating temporary contexts");
                        throw;
                    }

                    var replacedControllers = new List<IIOController>(); // Track which controllers got replaced
                    foreach (var controller in controllersList)
                    {
                        // Find IP context that matches this controller's hardware ID
                        var ipContext = updatedContexts.FirstOrDefault(c => c.Attributes.TryGetValue("hw_session_id",
                            out var hwId) && hwId.EqualsOrdinal(controller.HardwareId));

                        if (ipContext != null)
                        {
                            this.Log().Info($"Background task found IP context! Replacing USB ({controller.Context.Uri}) with IP ({ipContext.Uri}) for hardware ID: {controller.HardwareId}");
                            ipContext.Dispose();
                            if (await controller.TryUpdateContextUriAsync(ipContext.Uri))
                            {
                                replacedControllers.Add(controller);
                            }
                            else
                            {
                                this.Log().Error($"Failed to set URI for controller {controller.HardwareId} to {ipContext!.Uri}");
                            }

                        }
                    }

                    // Removal happens after the foreach, because changing controllersList while
                    // enumerating it would throw.
                    replacedControllers.ForEach(c => controllersList.Remove(c));

                    // The temporary contexts that matched no controller are released too.
                    updatedContexts.ForEach(c => c.Dispose());
                    updatedContexts = null;
                    // Every pass counts toward the limit, including those that found no match.
                    ++i;
                }

                // Reached either after the last pass or after breaking early; only in the first
                // case do controllers remain.
                if (controllersList.Any())
                {
                    this.Log().Debug($"Background IP search completed after {iterations} iterations. {controllersList.Count} USB controllers remain without IP alternatives.");
                }
            }
            catch (OperationCanceledException)
            {
                this.Log().Info("Background IP search was cancelled");
            }
            catch (Exception ex)
            {
                // Any other failure ends the loop with an error log; it never reaches the caller
                // since the task is not awaited.
                this.Log().Error($"Background IP search failed: {ex}");
            }
        }
    }
}

using System;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;

/// <summary>
/// Published by a device node once it has (re)built its parameters and channels; tabs compare
/// Sender with their own device node before rebuilding.
/// </summary>
public class IIONodeInitializedEventArgs : EventArgs
{
    public IIONodeInitializedEventArgs(IIODeviceNode sender, string contextUri)
    {
        Sender = sender;
        ContextUri = contextUri;
    }

    public IIODeviceNode Sender { get; }

    /// <summary>
    /// The URI of the context the node was initialized on, or empty when it has none.
    /// </summary>
    public string ContextUri { get; }
}

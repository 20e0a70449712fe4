/*
 * Holds one named string value of a diagram element in a BehaviorSubject, so observers of
 * WhenValueChanged receive the current value when they subscribe and then each distinct change.
 * Writes to Value pass through the optional Validator first. A small state machine tracks binding:
 * Promote moves Static to Bindable, Bind moves Bindable to Bound and keeps the given subscription,
 * Unbind returns to Bindable and disposes it, and Demote returns to Static. Each of these calls
 * throws InvalidOperationException when made from any other state.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DortaTor.Desktop.Harmonic.Enumerations;

#nullable enable

namespace DortaTor.DiagramViewer.Attribute;

public enum AttributeState { Static, Bindable, Bound }

public sealed class ElementAttribute : IDisposable
{
    public string Name { get; }
    public string DisplayName { get; }
    public Type DataType { get; }
    public string DefaultValue { get; }
    public InputFieldType FieldType { get; }
    public IReadOnlyList<string>? EnumValues { get; }
    public Func<string, string>? Validator { get; }
    public Func<object, string>? Formatter { get; }
    public Func<string, object>? Parser { get; }
    public string? Description { get; }
    public bool IsEditable { get; }
    public AttributeState State { get; private set; }

    readonly BehaviorSubject<string> subject;
    IDisposable? bindingSubscription;
    public IObservable<string> WhenValueChanged { get; }

    public ElementAttribute(AttributeDescriptor descriptor)
    {
        Name = descriptor.Name;
        DisplayName = descriptor.DisplayName;
        DataType = descriptor.DataType;
        DefaultValue = descriptor.DefaultValue;
        FieldType = descriptor.FieldType;
        // The spread copies the sequence into a new collection, so later changes to the source
        // enumerable do not reach this attribute.
        EnumValues = descriptor.EnumValues is not null
            ? [.. descriptor.EnumValues]
            : null;
        Validator = descriptor.Validator;
        Formatter = descriptor.Formatter;
        Parser = descriptor.Parser;
        Description = descriptor.Description;
        IsEditable = descriptor.IsEditable;

        subject = new BehaviorSubject<string>(descriptor.DefaultValue);
        // DistinctUntilChanged compares values per subscriber, so assigning the same text twice,
        // for example "red" then "red", notifies only once.
        WhenValueChanged = subject.DistinctUntilChanged();
    }

    public string Value
    {
        get => subject.Value;
        set
        {
            if (Validator is not null)
            {
                // A validator that returns null rejects the input, so nothing is pushed and Value
                // keeps its old text; otherwise the returned string, which may differ from the
                // input, is stored.
                if (Validator(value) is string validated)
                    subject.OnNext(validated);
            }
            else
            {
                subject.OnNext(value);
            }
        }
    }

    public void Promote()
    {
        if (State != AttributeState.Static)
            throw new InvalidOperationException(
                $"Cannot promote attribute '{Name}' from state {State}. Must be Static.");
        State = AttributeState.Bindable;
    }

    public void Demote()
    {
        if (State != AttributeState.Bindable)
            throw new InvalidOperationException(
                $"Cannot demote attribute '{Name}' from state {State}. Must be Bindable.");
        State = AttributeState.Static;
    }

    public void Bind(IDisposable subscription)
    {
        if (State != AttributeState.Bindable)
            throw new InvalidOperationException(
                $"Cannot bind attribute '{Name}' from state {State}. Must be Bindable.");
        bindingSubscription = subscription;
        State = AttributeState.Bound;
    }

    public void Unbind()
    {
        if (State != AttributeState.Bound)
            throw new InvalidOperationException(
                $"Cannot unbind attribute '{Name}' from state {State}. Must be Bound.");
        // Disposing the stored subscription stops whatever was feeding the binding before the
        // attribute becomes Bindable again.
        bindingSubscription?.Dispose();
        bindingSubscription = null;
        State = AttributeState.Bindable;
    }

    /// <summary>
    /// The copy starts from DefaultValue in the Static state; the current Value and any binding are
    /// not carried over.
    /// </summary>
    public ElementAttribute Clone() => new(new AttributeDescriptor(
        Name, DisplayName, DataType, DefaultValue,
        FieldType, EnumValues, Validator, Formatter, Parser,
        Description, IsEditable));

    public void Dispose()
    {
        bindingSubscription?.Dispose();
        bindingSubscription = null;
        subject.OnCompleted();
        subject.Dispose();
    }
}

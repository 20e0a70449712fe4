/*
 * Builds the Avalonia controls for a configured diagram and hands them to a diagram view model.
 * Load first turns the configured virtual parameters into typed parameters and adds them to the
 * caller's parameter dictionary. It then creates each element's control through the factory
 * registry. On each element's view model it applies registry defaults, then configured values,
 * promotions and parameter bindings. The result returns the virtual parameters and each element's
 * attributes, keyed by instance name.
 */
using System.Numerics;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.DiagramSerializeable;
using DortaTor.DiagramViewer;
using DortaTor.DiagramViewer.Attribute;
using DortaTor.DiagramViewer.Elements;
using DortaTor.DiagramViewer.ViewModels;
using DortaTor.DiagramViewer.ViewModels.Elements;
using DortaTor.EvalStudioDiagramViewer.Binding;
using DortaTor.EvalStudioDiagramViewer.Data;
using DortaTor.EvalStudioDiagramViewer.Elements;
using Avalonia;
using Avalonia.Controls;

namespace DortaTor.EvalStudioDiagramViewer
{
	public class DiagramLoader
	{
		public ElementControlFactoryRegistry Registry { get; }

		public DiagramLoader() : this(new ElementControlFactoryRegistry())
		{
		}

		public DiagramLoader(ElementControlFactoryRegistry registry)
		{
			// The built-in factories below go through Register, so a key the supplied registry
			// already holds keeps its existing factory.
			Registry = registry;

			// Register common types by default
			Register("Common", "Rectangle", () => new RectangleView());
			Register("Common", "Ellipse", () => new EllipseView());
			Register("Common", "Svg", () => new SvgView());
			Register("Common", "Label", () => new LabelView());
			Register("Common", "Phantom", () => new PhantomControl());
			Register("UI", "CheckBox", () => new CheckBoxView());
		}

		/// <summary>
		/// Maps "Category-Name" keys to each view model's attribute descriptors; Phantom has no
		/// entry here.
		/// </summary>
		public static Dictionary<string, IReadOnlyDictionary<string, AttributeDescriptor>> GetAttributeDefaults()
		{
			return new Dictionary<string, IReadOnlyDictionary<string, AttributeDescriptor>>()
			{
				{ "Common-Rectangle", RectangleViewModel.Descriptors },
				{ "Common-Ellipse", EllipseViewModel.Descriptors },
				{ "Common-Svg", SvgViewModel.Descriptors },
				{ "Common-Label", LabelViewModel.Descriptors },
				{ "UI-CheckBox", CheckBoxViewModel.Descriptors },
			};
		}

		/// <summary>
		/// Mutates the caller's parameters dictionary: each virtual parameter with a display name
		/// is stored as "Virtual.{name}", overwriting any entry with that key. Virtual parameters
		/// without a display name are still returned but cannot be reached through the binder.
		/// </summary>
		public LoadResult Load(DiagramViewModel viewer, ConfiguredDiagramData state, Dictionary<string, IParameter> parameters)
		{
			List<(uint Id, Control Control)> controls = new();
			Dictionary<string, LoadResultElement> loadResultElements = new();

			var virtualParams = state.Config.Parameters.Select(CreateParameter).ToList();
			foreach (var param in virtualParams)
			{
				if (param.DisplayName is { } displayName)
				{
					parameters[$"Virtual.{displayName}"] = param;
				}
			}
			// Created after the virtual parameters are merged, so bindings can target them as well
			// as the caller's parameters.
			ParameterAttributeBinder binder = new(parameters);
			foreach (var element in state.Diagram.Elements)
			{
				var elementConfig = state.Config.Elements[element.ID];
				// The factory key falls back to the element key when none is set, while defaults
				// are always looked up by the element key.
				var (control, attributes) = CreateElement(element.ControlFactoryKey ?? element.Key, element.Key, elementConfig, binder);

				if (control.DataContext is IElementViewModel evm)
				{
					evm.TrySetSize(new Avalonia.Size(element.Width, element.Height));
				}

				control.ZIndex = element.ZIndex;
				controls.Add((element.ID, control));

				// Elements sharing an instance name overwrite each other, so only the last one
				// appears in the result.
				loadResultElements[elementConfig.InstanceName] = new(element.ID, elementConfig, attributes);
			}

			// The viewer receives the controls only after every element has been created.
			viewer.Load(state.Diagram, controls);

			return new(virtualParams, loadResultElements);
		}

		/// <summary>
		/// Applies values in a fixed order: registry defaults first, then configured values, so
		/// configuration wins. Attributes whose key the view model lacks are skipped. Controls
		/// without an element view model yield an empty attribute dictionary.
		/// </summary>
		private (Control, Dictionary<string, ElementAttribute>) CreateElement(string factoryKey, string elementKey, ConfigElementData configElement, IAttributeBinder? binder = null)
		{
			var control = (Registry.GetFactory(factoryKey)
				?? throw new KeyNotFoundException($"Key {factoryKey} was not registered")).Invoke();

			Dictionary<string, ElementAttribute> resultAttributes = [];

			// Initialize default and configured attribute values
			if (control.DataContext is IElementViewModel vm)
			{
				var defaults = Registry.GetDefaults(elementKey);
				if (defaults is not null)
				{
					foreach (var (attributeKey, value) in defaults)
					{
						if (vm.Attributes.TryGetValue(attributeKey, out var attribute))
						{
							attribute.Value = value;
						}
					}
				}

				foreach (var (modelAttributeKey, configAttribute) in configElement.Attributes)
				{
					if (vm.Attributes.TryGetValue(modelAttributeKey, out var attribute))
					{
						attribute.Value = configAttribute.Value;

						// Any state other than Static promotes the attribute, whether or not a
						// binding follows.
						if (configAttribute.State != AttributeState.Static)
						{
							attribute.Promote();
						}

						if (configAttribute.State == AttributeState.Bound &&
							configAttribute.BindingSource is not null &&
							configAttribute.BindingKey is not null &&
							binder is not null)
						{
							var binding = binder.TryBind(attribute, configAttribute.BindingSource, configAttribute.BindingKey);
							// A failed bind leaves the attribute with its configured value.
							if (binding is not null)
							{
								attribute.Bind(binding);
							}
						}

						resultAttributes[modelAttributeKey] = attribute;
					}
				}

				foreach (var (attributeKey, attribute) in vm.Attributes)
				{
					// Adds the view model's remaining attributes without replacing the configured
					// entries above.
					resultAttributes.TryAdd(attributeKey, attribute);
				}
			}

			return (control, resultAttributes);
		}

		/// <summary>
		/// The type string must be one of these .NET type names; any other throws and aborts Load.
		/// Each parameter starts at zero, false or an empty string.
		/// </summary>
		private static IParameter CreateParameter(VirtualParameterData serParameter) => serParameter.Type switch
		{
			"BigInteger" => new VirtualParameter<BigInteger>(serParameter.Name, default),
			"Boolean" => new VirtualParameter<bool>(serParameter.Name, false),
			"Byte" => new VirtualParameter<byte>(serParameter.Name, 0),
			"Decimal" => new VirtualParameter<decimal>(serParameter.Name, 0m),
			"Double" => new VirtualParameter<double>(serParameter.Name, 0d),
			"Int16" => new VirtualParameter<short>(serParameter.Name, 0),
			"Int32" => new VirtualParameter<int>(serParameter.Name, 0),
			"Int64" => new VirtualParameter<long>(serParameter.Name, 0L),
			"SByte" => new VirtualParameter<sbyte>(serParameter.Name, 0),
			"Single" => new VirtualParameter<float>(serParameter.Name, 0f),
			"String" => new VirtualParameter<string>(serParameter.Name, ""),
			"UInt16" => new VirtualParameter<ushort>(serParameter.Name, 0),
			"UInt32" => new VirtualParameter<uint>(serParameter.Name, 0u),
			"UInt64" => new VirtualParameter<ulong>(serParameter.Name, 0ul),
			_ => throw new NotSupportedException($"Unsupported parameter type {serParameter.Type} for parameter {serParameter.Name}")
		};

		private void Register(string category, string name, Func<Control> factory)
		{
			// The check uses the same key format the registry stores, so a second registration for
			// a key is skipped.
			var key = ElementData.GetKey(category, name);
			if (!Registry.IsRegistered(key))
			{
				Registry.Register(category, name, factory);
			}
		}
	}

	public record LoadResult(List<IParameter> Parameters, Dictionary<string, LoadResultElement> Elements);
	public record LoadResultElement(uint ElementId, ConfigElementData ElementConfig, Dictionary<string, ElementAttribute> Attributes);
}

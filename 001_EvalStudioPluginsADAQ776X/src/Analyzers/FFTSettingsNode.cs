/*
 * Builds a settings panel for the FFT analyzer that sits in a sibling analysis node. It finds the
 * parent's first AnalysisNode and that node's first CommonFFTAnalyzer, then exposes the analyzer's
 * settings as virtual parameters in four groups. Each parameter gets an observer that writes the
 * parameter's software value back to the matching settings property through reflection. The
 * observers are enabled after the base load finishes and are then kept in a field. If no settings
 * are found, only base initialization runs.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Analysis.Analyzers.CommonFFT;
using DortaTor.Desktop.Kitana.Plugin.Common.Analysis;
using DortaTor.Desktop.Kitana.Parameter.Binding;
using DortaTor.Desktop.Kitana.Plugin.Common.Configuration;
using DortaTor.Desktop.Kitana.Parameter;

namespace EvalStudio.Plugins.ADAQ776X.Analyzers
{
    public class FFTSettingsNode : BentoBoxNode
    {
        public override string Title { get; set; } = "FFT Settings";

        public FFTSettingsNode()
        {
        }

        private IParameterObserverCollection? observers;

        public override async Task InitializeNodeAsync()
        {
            // Every step is null-conditional, so a missing parent, analysis node or analyzer
            // leaves settings null and skips all parameter setup.
            var analysisNode = Parent?.Children.OfType<AnalysisNode>().FirstOrDefault();
            var fftAnalyzer = analysisNode?.Analyzers.OfType<CommonFFTAnalyzer>().FirstOrDefault();
            var settings = fftAnalyzer?.Settings;
            
            if (settings != null)
            {
                var generalSettings  = new ParameterCollection("General Settings");
                var windowing        = new ParameterCollection("Windowing");
                var singleTone       = new ParameterCollection("Single Tone Analysis");
                var dualTone         = new ParameterCollection("Two Tone Analysis");
                
                // This local hides the field of the same name and is copied into it only after the
                // observers are enabled.
                var observers = new ParameterObserverCollection();
                
                BindProperty(generalSettings, observers, "Prefer dBFS", settings, s => s.PreferFullScalePower);
                BindProperty(generalSettings, observers, "Input Tone", settings, s => s.Preset);
                BindProperty(generalSettings, observers, "Fundamental Strategy", settings, s => s.FundamentalProvider);
                
                BindProperty(windowing, observers, "Window", settings, s => s.Window);
                BindProperty(windowing, observers, "Number of Harmonics", settings, s => s.NumberOfHarmonics);
                BindProperty(windowing, observers, "Fundamental Bins", settings, s => s.FundamentalBins);
                BindProperty(windowing, observers, "Harmonic Bins", settings, s => s.HarmonicBins);
                BindProperty(windowing, observers, "DC Bins", settings, s => s.DcBins);
                BindProperty(windowing, observers, "Worst Other Bins", settings, s => s.WorstOtherBins);

                // FundamentalHz1 is bound here and again in the two-tone group, which gives two
                // separate parameters that both write to the same property.
                BindProperty(singleTone, observers, "Single Tone Analysis", settings, s => s.FundamentalHz1);

                BindProperty(dualTone, observers, "First Fundamental", settings, s => s.FundamentalHz1);
                BindProperty(dualTone, observers, "Second Fundamental", settings, s => s.FundamentalHz2);
                
                AddParameterCollections(new IParameterCollection[]{ generalSettings, windowing, singleTone, dualTone });
                RowCount = 1;
                ColumnCount = 2;
                
                await base.DoLoadAsync();
                
                // Enabling happens after DoLoadAsync has completed.
                observers.Enable(true);
                this.observers = observers;
            }
            
            await base.InitializeNodeAsync();
        }
        
        static void BindProperty<TSource, TProperty>(
            ParameterCollection collection,
            ParameterObserverCollection observers,
            string displayName,
            TSource source,
            Expression<Func<TSource, TProperty>> propertyExpression)
        {
            // Both casts need the lambda body to be a direct property access such as s =>
            // s.Window. A computed body such as s => s.A + 1 throws InvalidCastException here.
            var memberExpr = (MemberExpression)propertyExpression.Body;
            var property = (PropertyInfo)memberExpr.Member;
            // The compiled getter is used once, to seed the parameter with the property's current
            // value.
            var getter = propertyExpression.Compile();
            var initialValue = getter(source);

            // For example, "Number of Harmonics" becomes "number_of_harmonics".
            var parameterName = displayName.Replace(" ", "_").ToLowerInvariant();
            var param = new VirtualParameter<TProperty>(parameterName, displayName, initialValue);

            collection.Add(param);

            observers.Add(new ParameterObserver(
                _ => {
                    var softwareValue = param.SoftwareValue;
                    // A null software value is never written, so the property keeps its previous
                    // value in that case.
                    if(softwareValue != null)
                    {
                        property.SetValue(source, softwareValue);
                    }
                    
                    return Task.CompletedTask;
                },
                param));
        }
    }
}

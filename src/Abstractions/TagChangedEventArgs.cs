/*
 * Describes a batch of variable value changes. Each TagValueChanged pairs a variable name with its
 * old and new value. TagChangedEventArgs bundles that list with the adapter that produced it, a
 * timestamp and optional named features such as trace identifiers. Features are read through
 * GetFeature, which tolerates a missing dictionary.
 */
using TALDAREN.Unit.RuntimeValue.Models;
using System;
using System.Collections.Generic;
using System.Threading.Channels;

namespace TALDAREN.Unit.RuntimeValue.Abstractions
{
    public record TagValueChanged
    {
        public TagValueChanged()
        {

        }

        public TagValueChanged(string name, IVariableValue old, IVariableValue @new)
        {
            Name = name;
            Old = old;
            New = @new;
        }

        public string Name { get; set; }
        public IVariableValue Old { get; set; }
        public IVariableValue New { get; set; }

        /// <summary>
        /// Copies only the references, so the Old and New values are shared with the original.
        /// </summary>
        public TagValueChanged Copy()
        {
            return new TagValueChanged(Name, Old, New);
        }
    }
    public class TagChangedEventArgs : EventArgs
    {
        public TagChangedEventArgs(IReadOnlyList<TagValueChanged> changeds, IVariableAdapter variableAdapter, DateTime time, IReadOnlyDictionary<string, object> features = null)
        {
            Changeds = changeds;
            VariableAdapter = variableAdapter;
            Time = time;
            // May stay null when no features are given; GetFeature handles that case.
            Features = features;
        }

        public IReadOnlyList<TagValueChanged> Changeds { get; }
        public IVariableAdapter VariableAdapter { get; }

        public DateTime Time { get; }

        /// <summary>
        /// 特徵資訊 
        /// (e.g. SIOT_ID, traceId)
        /// </summary>
        public IReadOnlyDictionary<string, object> Features { get; }

        /// <summary>
        /// 請使用
        /// <code>TagChangedEventArgs.KnowFeatures.SIOTID</code>
        /// 來存取，避免大小寫錯誤
        /// </summary>
        public object SIOTId => GetFeature("SIOT_ID");

        /// <summary>
        /// 請使用
        /// <code>TagChangedEventArgs.KnowFeatures.TraceId</code>
        /// 來存取，避免大小寫錯誤
        /// </summary>
        public object TraceId => GetFeature("traceId");

        public object? GetFeature(string name)
        {
            // The null-conditional lookup yields null when Features is null, and comparing to true
            // makes both a missing dictionary and a missing key return null.
            return Features?.TryGetValue(name, out var value) == true ? value : null;
        }

        public static class KnowFeatures
        {
            public const string SIOTID = "SIOT_ID";
            public const string TraceId = "traceId";

            /// <summary>
            /// Lists the two known keys, which match the literals used by SIOTId and TraceId.
            /// </summary>
            public static IReadOnlyList<string> KnowFeatureNames { get; } = new[]
            {
            SIOTID,
            TraceId
            };
        }
    }
}

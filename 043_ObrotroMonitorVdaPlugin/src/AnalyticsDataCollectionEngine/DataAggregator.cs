/*
 * Combines the samples of one push interval. Results are grouped by class id and primary key. For
 * a class whose ConfigData asks for aggregation, each property of the newest sample becomes one
 * value folded from all the samples. Every other class passes through unchanged. A single shared
 * instance holds the configuration, and UpdateConfig replaces it as a whole.
 */
namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Folds the dynamic results of one push interval into one result per class instance (ClassId and PrimaryKey): each
    /// property by its configured aggregate type; key properties and properties without one keep the latest value.
    /// </summary>
    public class DataAggregator
    {
        private static readonly Lazy<DataAggregator> lazy = new Lazy<DataAggregator>(() => new DataAggregator());

        private Dictionary<int, ConfigData> configData = new Dictionary<int, ConfigData>();

        public static DataAggregator Instance => lazy.Value;

        public void UpdateConfig(Dictionary<int, ConfigData> config)
        {
            // Copies the caller's map, so changing that map afterwards has no effect here.
            configData = new Dictionary<int, ConfigData>(config);
        }

        public ICollection<ClassInstanceQueryResult> GetAggregatedData(ClassInstanceQueryResult[] results)
        {
            var aggregated = new List<ClassInstanceQueryResult>();
            foreach (var instance in results.GroupBy(r => new Tuple<int, string>(r.ClassId, r.PrimaryKey)))
            {
                // Sorting by T makes Last the newest sample and First the oldest.
                var samples = instance.OrderBy(r => r.T).ToList();
                configData.TryGetValue(instance.Key.Item1, out ConfigData config);
                if (config == null || !config.Aggregate)
                {
                    aggregated.AddRange(samples);
                    continue;
                }

                // The result keeps only the properties of the newest sample. A property seen only
                // in older samples is dropped.
                var last = samples.Last();
                var properties = new List<ClassProperty>();
                foreach (var property in last.Properties)
                {
                    var values = samples.SelectMany(r => r.Properties).Where(p => p.Id == property.Id).Select(p => p.Val).ToList();
                    // A property with no configured entry gets AggregateType's zero value.
                    var aggregateType = config.Properties.Where(p => p.Id == property.Id).Select(p => p.AggregateType).FirstOrDefault();
                    properties.Add(new ClassProperty() { Id = property.Id, Val = Aggregate(aggregateType, values) });
                }

                aggregated.Add(new ClassInstanceQueryResult() { T = last.T, ClassId = last.ClassId, PrimaryKey = last.PrimaryKey, Properties = properties });
            }

            return aggregated;
        }

        private static object Aggregate(AggregateType aggregateType, List<object> values)
        {
            var numbers = values.Where(v => v != null).Select(v => Convert.ToDouble(v));
            switch (aggregateType)
            {
                // When every value is null, DefaultIfEmpty supplies 0, so the result is 0 rather
                // than an exception. For example, the values 2, null and 4 average to 3.
                case AggregateType.Average: return numbers.DefaultIfEmpty().Average();
                case AggregateType.Count: return values.Count;
                case AggregateType.Maximum: return numbers.DefaultIfEmpty().Max();
                case AggregateType.Minimum: return numbers.DefaultIfEmpty().Min();
                case AggregateType.Sum: return numbers.Sum();
                case AggregateType.First: return values.First();
                default: return values.Last();
            }
        }
    }
}

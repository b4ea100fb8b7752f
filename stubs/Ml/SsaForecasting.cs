// Replacement for Microsoft.ML.TimeSeries (not served here): ForecastBySsa, a singular spectrum
// analysis forecaster over one float column, written from its callers on Microsoft.ML's public API.
using Microsoft.ML.Data;

namespace Microsoft.ML.Transforms.TimeSeries
{
    public static class TimeSeriesCatalog
    {
        public static SsaForecastingEstimator ForecastBySsa(
            this ForecastingCatalog catalog,
            string outputColumnName,
            string inputColumnName,
            int windowSize,
            int seriesLength,
            int trainSize,
            int horizon,
            bool isAdaptive = false,
            float discountFactor = 1,
            float confidenceLevel = 0.95f)
        {
            // ML.NET uses seriesLength, isAdaptive, discountFactor and confidenceLevel in building
            // its forecaster; this stub ignores all four.
            return new SsaForecastingEstimator(outputColumnName, inputColumnName, windowSize, trainSize, horizon);
        }
    }

    public sealed class SsaForecastingEstimator : IEstimator<SsaForecastingTransformer>
    {
        private readonly string _output;
        private readonly string _input;
        private readonly int _windowSize;
        private readonly int _trainSize;
        private readonly int _horizon;

        internal SsaForecastingEstimator(string output, string input, int windowSize, int trainSize, int horizon)
        {
            _output = output;
            _input = input;
            _windowSize = windowSize;
            _trainSize = trainSize;
            _horizon = horizon;
        }

        public SsaForecastingTransformer Fit(IDataView input)
        {
            // ML.NET trains the SSA model on these rows and keeps its state for forecasting; here
            // they are only checked for being non-empty, and the transformer recomputes every
            // forecast from the series it is later given in Transform.
            var series = SsaForecastingTransformer.ReadSeries(input, _input).Take(_trainSize).ToArray();
            if (series.Length == 0)
            {
                throw new InvalidOperationException("The training data has no rows.");
            }

            return new SsaForecastingTransformer(_output, _input, _windowSize, _horizon);
        }

        /// <summary>
        /// ML.NET returns the output schema here; this stub always throws.
        /// </summary>
        public SchemaShape GetOutputSchema(SchemaShape inputSchema) =>
            throw new NotSupportedException("Schema propagation is not part of this replacement.");
    }

    /// <summary>
    /// For each input row, the forecast of the next <c>horizon</c> values from the series seen up
    /// to and including that row.
    /// </summary>
    public sealed class SsaForecastingTransformer : ITransformer
    {
        private readonly string _output;
        private readonly string _input;
        private readonly int _windowSize;
        private readonly int _horizon;

        internal SsaForecastingTransformer(string output, string input, int windowSize, int horizon)
        {
            _output = output;
            _input = input;
            _windowSize = windowSize;
            _horizon = horizon;
        }

        public bool IsRowToRowMapper => false;

        public DataViewSchema GetOutputSchema(DataViewSchema inputSchema) => Build(Array.Empty<float[]>()).Schema;

        public IRowToRowMapper GetRowToRowMapper(DataViewSchema inputSchema) =>
            throw new NotSupportedException("The forecaster reads the whole series, not one row.");

        /// <summary>
        /// ML.NET saves the fitted model; this stub always throws.
        /// </summary>
        public void Save(ModelSaveContext ctx) =>
            throw new NotSupportedException("Saving is not part of this replacement.");

        public IDataView Transform(IDataView input)
        {
            var series = ReadSeries(input, _input).ToArray();
            var rows = new List<float[]>(series.Length);
            for (var i = 0; i < series.Length; i++)
            {
                rows.Add(Forecast(series.AsSpan(0, i + 1).ToArray(), _windowSize, _horizon));
            }

            return Build(rows);
        }

        private IDataView Build(IEnumerable<float[]> forecasts)
        {
            var definition = SchemaDefinition.Create(typeof(ForecastRow));
            var column = definition.Single(x => x.MemberName == nameof(ForecastRow.Forecast));
            column.ColumnName = _output;
            column.ColumnType = new VectorDataViewType(NumberDataViewType.Single, _horizon);
            return new MLContext().Data.LoadFromEnumerable(
                forecasts.Select(x => new ForecastRow { Forecast = x }), definition);
        }

        internal static IEnumerable<float> ReadSeries(IDataView data, string column)
        {
            var col = data.Schema[column];
            using var cursor = data.GetRowCursor(new[] { col });
            var getter = cursor.GetGetter<float>(col);
            float value = 0;
            while (cursor.MoveNext())
            {
                getter(ref value);
                yield return value;
            }
        }

        /// <summary>
        /// Embeds the series in a trajectory matrix of window L, keeps the leading eigenvectors of
        /// its lag covariance (99% of the energy), and continues the series with the linear
        /// recurrence they define. Too short a series repeats its last value.
        /// </summary>
        internal static float[] Forecast(float[] series, int windowSize, int horizon)
        {
            var n = series.Length;
            var l = Math.Min(windowSize, n / 2);
            var result = new float[horizon];
            if (l < 2)
            {
                Array.Fill(result, n == 0 ? 0 : series[^1]);
                return result;
            }

            var k = n - l + 1;
            var cov = new double[l, l];
            for (var i = 0; i < l; i++)
            for (var j = 0; j < l; j++)
            {
                double sum = 0;
                for (var c = 0; c < k; c++) sum += series[i + c] * (double)series[j + c];
                cov[i, j] = sum;
            }

            var (values, vectors) = Jacobi(cov);
            var order = Enumerable.Range(0, l).OrderByDescending(i => values[i]).ToArray();
            var total = values.Where(v => v > 0).Sum();
            var rank = 0;
            double energy = 0;
            while (rank < l - 1 && (total <= 0 || energy / total < 0.99))
            {
                energy += Math.Max(0, values[order[rank]]);
                rank++;
            }

            double nu2 = 0;
            var coef = new double[l - 1];
            for (var r = 0; r < rank; r++)
            {
                var u = order[r];
                var pi = vectors[l - 1, u];
                nu2 += pi * pi;
                for (var j = 0; j < l - 1; j++) coef[j] += pi * vectors[j, u];
            }

            if (nu2 >= 1 - 1e-9)
            {
                Array.Fill(result, series[^1]);
                return result;
            }

            var history = series.Select(x => (double)x).ToList();
            for (var h = 0; h < horizon; h++)
            {
                double next = 0;
                for (var j = 0; j < l - 1; j++) next += coef[j] / (1 - nu2) * history[history.Count - (l - 1) + j];
                history.Add(next);
                result[h] = (float)next;
            }

            return result;
        }

        private static (double[] values, double[,] vectors) Jacobi(double[,] a)
        {
            var n = a.GetLength(0);
            var m = (double[,])a.Clone();
            var v = new double[n, n];
            for (var i = 0; i < n; i++) v[i, i] = 1;
            for (var sweep = 0; sweep < 100; sweep++)
            {
                double off = 0;
                for (var p = 0; p < n; p++)
                for (var q = p + 1; q < n; q++) off += m[p, q] * m[p, q];
                if (off < 1e-18) break;
                for (var p = 0; p < n; p++)
                for (var q = p + 1; q < n; q++)
                {
                    if (Math.Abs(m[p, q]) < 1e-300) continue;
                    var theta = (m[q, q] - m[p, p]) / (2 * m[p, q]);
                    var t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    var c = 1 / Math.Sqrt(t * t + 1);
                    var s = t * c;
                    for (var r = 0; r < n; r++)
                    {
                        var mrp = m[r, p];
                        var mrq = m[r, q];
                        m[r, p] = c * mrp - s * mrq;
                        m[r, q] = s * mrp + c * mrq;
                    }
                    for (var r = 0; r < n; r++)
                    {
                        var mpr = m[p, r];
                        var mqr = m[q, r];
                        m[p, r] = c * mpr - s * mqr;
                        m[q, r] = s * mpr + c * mqr;
                    }
                    for (var r = 0; r < n; r++)
                    {
                        var vrp = v[r, p];
                        var vrq = v[r, q];
                        v[r, p] = c * vrp - s * vrq;
                        v[r, q] = s * vrp + c * vrq;
                    }
                }
            }

            var values = new double[n];
            for (var i = 0; i < n; i++) values[i] = m[i, i];
            return (values, v);
        }

        public sealed class ForecastRow
        {
            public float[] Forecast { get; set; }
        }
    }
}

/*
 * Trains an ML.NET singular spectrum analysis forecaster on daily counts and turns the forecast
 * vector of the final row into dated predictions. The constructor sorts the data by date and
 * trains once. PredictNextWeek then runs the same data through the fitted model and needs no other
 * setup.
 */
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Transforms.TimeSeries;

namespace Models.SessionPrediction
{
    public class SessionForecast
    {
        [VectorType(7)]
        public float[] PredictedCount { get; set; }
    }

    public class PredictionEngineML
    {
        private readonly List<TrainingSessionCount> historicalData;
        private MLContext mlContext;
        private ITransformer model;

        public PredictionEngineML(List<TrainingSessionCount> historicalData)
        {
            this.historicalData = [.. historicalData.OrderBy(h => h.Date)];
            mlContext = new MLContext();
            model = TrainModel();
        }

        private ITransformer TrainModel()
        {
            var dataView = mlContext.Data.LoadFromEnumerable(historicalData);
            int seriesLength = historicalData.Count;
            // The whole series is used as both the series length and the training set; the model
            // forecasts eight steps ahead using a ten-point window.
            int trainSize = seriesLength;
            int horizon = 8;
            int windowSize = 10;

            var forecastingPipeline = mlContext.Forecasting.ForecastBySsa(
                outputColumnName: "PredictedCount",
                inputColumnName: "Count",
                windowSize: windowSize,
                seriesLength: seriesLength,
                trainSize: trainSize,
                horizon: horizon,
                confidenceLevel: 0.95f);

            return forecastingPipeline.Fit(dataView);
        }

        public List<SessionCount> PredictNextWeek()
        {
            var dataView = mlContext.Data.LoadFromEnumerable(historicalData);
            var forecastEngine = model.Transform(dataView);

            // Only the last row's forecast is kept, because it is the one that follows the latest
            // observation in the date-sorted data.
            var predictions = mlContext.Data
                .CreateEnumerable<SessionForecast>(forecastEngine, reuseRowObject: false)
                .LastOrDefault();

            List<SessionCount> results = [];
            if (predictions?.PredictedCount != null)
            {
                // Entry i-1 is dated today plus i and negative values clamp to 0. The list
                // therefore has one item fewer than the vector and starts tomorrow.
                for (int i = 1; i < predictions.PredictedCount.Length; i++)
                {
                    results.Add(new SessionCount
                    {
                        Date = DateTime.Today.AddDays(i),
                        Count = (int)Math.Max(0, predictions.PredictedCount[i - 1])
                    });
                }
            }

            return results;
        }
    }
}

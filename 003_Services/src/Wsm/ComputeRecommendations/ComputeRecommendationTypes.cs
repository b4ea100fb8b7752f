/*
 * Immutable records carrying usage samples, their averages and the utilisation thresholds.
 */
using System;

namespace Wsm.ComputeRecommendations;

public sealed record UsageSample(DateTime UpdateTime, double MemoryInUse, double ProcessorInUse);

public sealed record UsageAverage(double MemoryInUse, double ProcessorInUse, int SampleCount = 0);

/// <summary>
/// A null threshold disables its comparison in Classify.
/// </summary>
public sealed record UtilisationThresholds(int? HighMemory, int? HighProcessor, int? LowMemory, int? LowProcessor);

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// The automatic compute type change settings: on/off and the low and high processor (LPU,
    /// HPU) and memory (LMU, HMU) utilisation thresholds.
    /// </summary>
    public class AutoChangeComputeTypeViewModel
    {
        public bool AutoChange { get; set; }

        public int? LPU { get; set; }

        public int? HPU { get; set; }

        public int? LMU { get; set; }

        public int? HMU { get; set; }
    }
}

namespace Dorteria
{
    /// <summary>What the Updater is doing now, for the status line and the bar.</summary>
    class Progress
    {
        public bool Busy;
        public string Label, Detail;
        public double Value;            // 0..1
    }
}

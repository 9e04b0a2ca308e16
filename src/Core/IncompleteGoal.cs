namespace AchievementProgress.Core
{
    /// <summary>
    /// Una fila de objetivo pendiente del panel. RichLine: Label ya trae su propio rich text y se muestra tal cual.
    /// </summary>
    public struct IncompleteGoal
    {
        public string Label;
        public float Current;
        public float Total;
        public bool RichLine;
    }
}
